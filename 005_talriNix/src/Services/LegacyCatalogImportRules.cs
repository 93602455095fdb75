/*
 * Supplies rules for importing legacy catalog data: locating the catalog column in a source table,
 * fitting text to a column width, and reading the width of Robe.KATID.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public static class LegacyCatalogImportRules
{
 /// <summary>
 /// Array order sets priority: an earlier name wins even if a later one also matches.
 /// </summary>
 static readonly string[] ColumnNames={"GRUP","KATID","KATALOG","KATALOSKIBROJ"};
 public static string? CatalogColumn(DataTable table)
 {foreach(var wanted in ColumnNames)foreach(DataColumn column in table.Columns)if(string.Equals(column.ColumnName.Trim().Replace("_","").Replace(" ",""),wanted,StringComparison.OrdinalIgnoreCase))return column.ColumnName;
  return null;}
 public static string Fit(string? value,int max)
 {if(max<1)throw new ArgumentOutOfRangeException(nameof(max));var text=(value??"").Trim();if(text.Length<=max)return text;var length=max;if(char.IsHighSurrogate(text[length-1]))length--;return text[..length];}
 public static async Task<int> CatalogLengthAsync(SqlConnection cn,SqlTransaction tx)
 {using var command=new SqlCommand(@"SELECT CASE WHEN max_length<0 THEN 4000 WHEN TYPE_NAME(system_type_id) IN ('nvarchar','nchar') THEN max_length/2 ELSE max_length END
FROM sys.columns WHERE object_id=OBJECT_ID('dbo.Robe') AND name='KATID'",cn,tx);
  var value=await command.ExecuteScalarAsync();if(value==null||value is DBNull)throw new InvalidOperationException("U tabeli Robe nedostaje kolona KATID.");return Convert.ToInt32(value);}
}
