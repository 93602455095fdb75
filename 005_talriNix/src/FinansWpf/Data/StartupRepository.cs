/*
 * Loads the startup lookup lists from two databases. Document types for a turnover type are read
 * through the settings connection. Objects of a given type are read through the main connection
 * and then narrowed to those the current user may access.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;

namespace FinansWpf.Data
{
    public sealed class StartupRepository
    {
        private readonly string _mainCs;
        private readonly string _settingsCs;
        public StartupRepository(string mainCs, string settingsCs) { _mainCs = mainCs; _settingsCs = settingsCs; }

        /// <summary>
        /// Returns the document types for the given turnover type, ordered by TIPDOKU, with
        /// descriptions trimmed and a null OPIS turned into an empty string.
        /// </summary>
        public async Task<List<TipDokumenta>> DajTipoveDokumenataAsync(string tipPrometa)
        {
            var ret = new List<TipDokumenta>();
            await using var cn = new SqlConnection(_settingsCs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT TIPDOKU, ISNULL(OPIS,'') OPIS FROM Dokumenta WHERE TIPPROMETA=@p ORDER BY TIPDOKU", cn);
            cmd.Parameters.AddWithValue("@p", tipPrometa);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
                ret.Add(new TipDokumenta { TipDoku = System.Convert.ToInt32(rd[0]), Opis = System.Convert.ToString(rd[1])?.Trim() ?? "" });
            return ret;
        }

        public async Task<List<Objekat>> DajObjekteAsync(string tipObj)
        {
            var ret = new List<Objekat>();
            await using var cn = new SqlConnection(_mainCs);
            await cn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT TIP,SIFRA,ISNULL(NAZ1,'') NAZ1 FROM Komitenti WHERE TIP=@tip ORDER BY SIFRA", cn);
            cmd.Parameters.AddWithValue("@tip", tipObj);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
                ret.Add(new Objekat { Tip = System.Convert.ToString(rd[0])?.Trim() ?? tipObj, Sifra = System.Convert.ToInt32(rd[1]), Naziv = System.Convert.ToString(rd[2])?.Trim() ?? "" });
            // The list is filtered by UserAccess.FilterAsync keyed on Sifra, so callers only
            // receive objects that pass that check, still in SIFRA order.
            return await UserAccess.FilterAsync(_mainCs, tipObj, ret, x => x.Sifra);
        }
    }
}
