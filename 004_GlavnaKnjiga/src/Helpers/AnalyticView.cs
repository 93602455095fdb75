/*
 * Models an analytic view as a name, a type and a list of account ranges, each with a basis and a
 * sign; Validate checks the view and every range.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace NorneRia.Helpers
{
    public sealed class AnalyticAccount
    {
        public string From = "", To = "", Basis = "D-P", Sign = "+";
        /// <summary>
        /// Basis and sign each flip the multiplier, so P-D with "-" gives 1 and either one alone
        /// gives -1.
        /// </summary>
        public int Factor => (Basis == "P-D" ? -1 : 1) * (Sign == "-" ? -1 : 1);
        public override string ToString() => $"{From}{(To.Length>0 && To!=From ? "–"+To:"")} {Sign}({Basis})";
    }
    public sealed class AnalyticView
    {
        public string Name = "", Type = "K"; public List<AnalyticAccount> Accounts = new();
        public override string ToString() => Name;
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Type) || Accounts.Count == 0) throw new InvalidOperationException("Unesite naziv, tip analitike i barem jedno konto.");
            // From and To are compared ordinally, so "4000" to "399" fails because '4' > '3'; an
            // empty To passes.
            foreach (var a in Accounts) if (string.IsNullOrWhiteSpace(a.From) || (a.To.Length > 0 && string.CompareOrdinal(a.From, a.To) > 0) || a.Basis != "D-P" && a.Basis != "P-D" || a.Sign != "+" && a.Sign != "-") throw new InvalidOperationException("Provjerite konta, osnovicu i predznak.");
        }
    }
}
