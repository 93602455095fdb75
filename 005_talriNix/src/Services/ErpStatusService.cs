/*
 * Counts documents that have not yet been posted in several document tables of the selected
 * company database, and returns the counts in one snapshot. LoadAsync opens one connection and
 * runs five COUNT queries on it one after another, each through ScalarAsync. ScalarAsync turns any
 * failure into zero, so an error shows up as a zero count rather than an exception. Three of the
 * queries first check with OBJECT_ID whether their table exists, and return 0 when it does not.
 */
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;

namespace talriNix.Services
{
    public sealed class ErpStatusService
    {
        /// <summary>
        /// Throws InvalidOperationException when no company is selected in AppSession, before any
        /// connection object is created.
        /// </summary>
        private SqlConnection CreateConnection()
        {
            var config = AppSession.Config;
            var database = AppSession.Firma?.Baza ?? throw new InvalidOperationException("Firma nije odabrana.");
            return DbConnectionFactory.Create(config, database);
        }

        public async Task<ErpStatusSnapshot> LoadAsync()
        {
            var s = new ErpStatusSnapshot();
            await using var cn = CreateConnection();
            await cn.OpenAsync();
            // Document types F and C count as financial; a NULL KNJIZENO is treated as 0, so it
            // counts as unposted.
            s.FinancialUnposted = await ScalarAsync(cn, "SELECT COUNT(*) FROM BlagajnaDokument WHERE TIPBLAG IN ('F','C') AND ISNULL(KNJIZENO,0)=0");
            s.CashUnposted = await ScalarAsync(cn, "SELECT COUNT(*) FROM BlagajnaDokument WHERE TIPBLAG='B' AND ISNULL(KNJIZENO,0)=0");
            s.RobnoUnposted = await ScalarAsync(cn, "IF OBJECT_ID('dbo.RobaDokument','U') IS NULL SELECT 0 ELSE SELECT COUNT(*) FROM dbo.RobaDokument WHERE ISNULL(KNJIZENO,0)=0");
            s.MaterialUnposted = await ScalarAsync(cn, "IF OBJECT_ID('dbo.DokumentMaterijal','U') IS NULL SELECT 0 ELSE SELECT COUNT(*) FROM dbo.DokumentMaterijal WHERE ISNULL(KNJIZENO,0)=0");
            // A closed order counts once if it is unposted, has no BrNalGK, or both.
            s.ProductionPostingIssues = await ScalarAsync(cn, "IF OBJECT_ID('dbo.ProizvodnjaNalog','U') IS NULL SELECT 0 ELSE SELECT COUNT(*) FROM dbo.ProizvodnjaNalog WHERE Status='ZATVOREN' AND (ISNULL(Knjizeno,0)=0 OR BrNalGK IS NULL)");
            return s;
        }

        /// <summary>
        /// A null result becomes 0. Any exception, including a conversion or connection error, also
        /// returns 0, so callers cannot tell a failure from an empty count.
        /// </summary>
        private static async Task<int> ScalarAsync(SqlConnection cn, string sql)
        {
            try
            {
                await using var cmd = new SqlCommand(sql, cn);
                var value = await cmd.ExecuteScalarAsync();
                return Convert.ToInt32(value ?? 0);
            }
            catch
            {
                return 0;
            }
        }
    }
}
