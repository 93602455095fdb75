/*
 * Splits a posting total across contra-accounts. Costs are grouped under their own account, or the
 * default account when none is given, and the remainder of the total goes to the default account.
 */
using System;
using System.Collections.Generic;

namespace FinansWpf.Services
{
    public static class KalkulacijaTrosakKonta
    {
        public static string Konto(string? predlozen, string osnovni) =>
            string.IsNullOrWhiteSpace(predlozen) ? osnovni : predlozen.Trim();

        /// <summary>
        /// Account keys are case-insensitive, so "abc" and "ABC" merge. Each amount is rounded to
        /// cents before it is added.
        /// </summary>
        public static Dictionary<string, decimal> Protukonta(decimal ukupno,
            IEnumerable<(string konto, decimal iznos)> troskovi, string osnovni)
        {
            var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            decimal trosak = 0;
            foreach (var t in troskovi)
            {
                var konto = Konto(t.konto, osnovni);
                var iznos = Math.Round(t.iznos, 2);
                result[konto] = result.GetValueOrDefault(konto) + iznos;
                trosak += iznos;
            }
            // The remainder keeps the values summing to a two-decimal total. Example: total 1000,
            // costs (null, 100) and ("4350", 50), default "1310" gives 1310: 100 + 850 = 950 and
            // 4350: 50.
            result[osnovni] = result.GetValueOrDefault(osnovni) + Math.Round(ukupno - trosak, 2);
            return result;
        }
    }
}
