/*
 * Returns the next integer for a column by reading its maximum plus one within the caller's SQL
 * Server transaction.
 */
using talriNix.Models;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
namespace talriNix.Services
{
    public static partial class ProductionPostingJournal
    {
        static async Task<int> NextNumberAsync(Microsoft.Data.SqlClient.SqlConnection cn, Microsoft.Data.SqlClient.SqlTransaction tx, string table, string column, string where = "1=1", params (string, object)[] args)
        {
            // UPDLOCK and HOLDLOCK hold range locks until the transaction ends, so concurrent
            // callers wait instead of reading the same maximum; no matching rows gives 0+1 = 1.
            await using var c = new Microsoft.Data.SqlClient.SqlCommand($"SELECT ISNULL(MAX({Q(column)}),0)+1 FROM dbo.{Q(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {where}", cn, tx);
            foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v);
            return Convert.ToInt32(await c.ExecuteScalarAsync());
        }
    }
}
