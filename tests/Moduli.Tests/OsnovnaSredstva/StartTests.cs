using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using OsnovnaSredstva.Database;
using Xunit;
using OsProgram = OsnovnaSredstva.Program;

namespace Moduli.Tests.OsnovnaSredstva
{
    [Collection("OsnovnaSredstva")]
    public class StartTests
    {
        /// <summary>A session row as talriNix's ExternalModuleSessionService writes it when it launches the module.</summary>
        private static void UpisiSesiju(string token, string modul)
        {
            using var cn = new SqlConnection(OsTestBaza.Konekcija(OsTestBaza.Env("TALRINIX_SETTINGS_DB")));
            cn.Open();
            using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.talriNix_ModuleSessions','U') IS NULL
CREATE TABLE dbo.talriNix_ModuleSessions(SessionID bigint IDENTITY(1,1) PRIMARY KEY, TokenHash varbinary(32) NOT NULL,
    ModuleName nvarchar(50) NOT NULL, UserID int NOT NULL, UserName nvarchar(100) NOT NULL, Baza nvarchar(128) NOT NULL,
    BazaGodina int NOT NULL, MachineName nvarchar(128) NOT NULL, CreatedAtUtc datetime2(0) NOT NULL,
    ExpiresAtUtc datetime2(0) NOT NULL, ConsumedAtUtc datetime2(0) NULL, Revoked bit NOT NULL DEFAULT(0));
INSERT INTO dbo.talriNix_ModuleSessions (TokenHash,ModuleName,UserID,UserName,Baza,BazaGodina,MachineName,CreatedAtUtc,ExpiresAtUtc)
VALUES (@h,@m,1,N'admin',@b,2026,@mach,SYSUTCDATETIME(),DATEADD(minute,5,SYSUTCDATETIME()));", cn);
            using (var sha = SHA256.Create())
                cmd.Parameters.Add("@h", SqlDbType.VarBinary, 32).Value = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
            cmd.Parameters.AddWithValue("@m", modul);
            cmd.Parameters.AddWithValue("@b", OsTestBaza.Env("TALRINIX_BUSINESS_DB"));
            cmd.Parameters.AddWithValue("@mach", Environment.MachineName);
            cmd.ExecuteNonQuery();
        }

        [Fact]
        public void A_session_token_opens_the_company_database_once_and_only_for_this_module()
        {
            string token = Os.Jedinstveno("os-token-"), tudi = Os.Jedinstveno("gk-token-");
            UpisiSesiju(token, "OsnovnaSredstva");
            UpisiSesiju(tudi, "GlavnaKnjiga");

            Assert.Null(OsProgram.OtvoriSesiju(token));
            Assert.Equal(OsTestBaza.Env("TALRINIX_BUSINESS_DB"), new SqlConnectionStringBuilder(DatabaseManager.ConnectionString).InitialCatalog);
            Assert.NotNull(OsProgram.OtvoriSesiju(token));   // used up
            Assert.NotNull(OsProgram.OtvoriSesiju(tudi));    // another module's token
        }
    }
}
