/*
 * Builds three report header lines (company name, address and an "ID/JIB:" line) from the first
 * row of dbo.Podesenja. FromRow accepts several alternative column names, so different table
 * layouts work. Load wraps every failure, including an empty table, in InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneRia.Helpers
{
    public static class CompanyReportHeader
    {
        public static string[] Load()
        {
            try
            {
                DataTable dt = DatabaseManager.Instance.IzvrsiUpit("SELECT TOP 1 * FROM dbo.Podesenja");
                // This throw is caught below and wrapped again, so the final message holds both
                // texts.
                if (dt.Rows.Count == 0) throw new InvalidOperationException("Nisu upisani podaci firme u Podesenja.");
                return FromRow(dt.Rows[0]);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Nije moguće pripremiti zaglavlje firme. Provjerite aktivnu firmu i podatke Podesenja. " + ex.Message, ex);
            }
        }

        public static string[] FromRow(DataRow row)
        {
            // Returns the trimmed text of the first listed column that exists and is not blank;
            // DBNull converts to "" and is skipped.
            string Field(params string[] fields) => fields.Where(row.Table.Columns.Contains).Select(c => Convert.ToString(row[c]).Trim()).FirstOrDefault(s => s.Length > 0) ?? "";
            string name = Field("FIRMA1", "NazivFirme", "Naziv");
            string address = Field("Adresa", "FIRMA2");
            string id = Field("JIB", "PIB", "IDBROJ", "IdentifikacioniBroj", "PDVBROJ");
            var extra = new List<string>();
            // Columns FIRMA3 through FIRMA10 are collected only as a fallback source for the ID.
            for (int i = 3; i <= 10; i++) { string v = Field("FIRMA" + i); if (v.Length > 0) extra.Add(v); }
            if (id.Length == 0)
                foreach (string e in extra)
                {
                    // Needs exactly 13 digits after JIB, ID or PIB, e.g. "PIB 1234567890123" gives
                    // that number; a 14-digit run fails because of (?!\d).
                    Match m = Regex.Match(e, @"(?:JIB|ID|PIB)\s*(?:BROJ)?\s*[:=\-]?\s*(\d{13})(?!\d)", RegexOptions.IgnoreCase);
                    if (m.Success) { id = m.Groups[1].Value; break; }
                }
            // Placeholders replace missing values, so the result always has three entries.
            return new List<string> { name.Length > 0 ? name : "Naziv firme nije upisan", address.Length > 0 ? address : "Adresa firme nije upisana", "ID/JIB: " + (id.Length > 0 ? id : "nije upisan") }.ToArray();
        }
    }
}
