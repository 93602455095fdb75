/*
 * Inserts rows described as JSON into database tables within the caller's transaction, and reads
 * query results back as JSON. InsertAsync reads the table's column metadata to choose which
 * columns to fill, then converts each JSON value into a typed parameter. Acc fills a GlavnaKnjiga
 * row from the first saved row of that table and hands it to InsertAsync, advancing a row counter
 * shared across calls. ScalarIntAsync returns the next number after a column's maximum, and
 * JsonAsync turns a query's rows into a JSON array of objects.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace talriNix.Services;

public static partial class ProductionPostingJournal
{
    private static async Task InsertAsync(SqlConnection cn, SqlTransaction tx,string table,Dictionary<string,JsonElement> row)
    {
        // The table name is checked against Allowed before any SQL runs, because it is later
        // written straight into the INSERT text.
        if(!Allowed.Contains(table))throw new InvalidOperationException("Nepodržana tabela pri stornu.");
        var cols=new List<(string name,string type)>();
        // The metadata query leaves out identity columns, computed columns and type 189, and the
        // type join keeps only built-in type names, in column order.
        await using(var c=new SqlCommand("SELECT C.name,T.name,C.max_length,C.precision,C.scale FROM sys.columns C JOIN sys.types T ON T.user_type_id=C.system_type_id AND T.user_type_id=T.system_type_id WHERE C.object_id=OBJECT_ID(@t) AND C.is_identity=0 AND C.is_computed=0 AND C.system_type_id<>189 ORDER BY C.column_id",cn,tx)){c.Parameters.AddWithValue("@t","dbo."+table);
        // Columns missing from the row are skipped. nvarchar length is stored in bytes, so
        // max_length 100 gives nvarchar(50), and -1 gives max.
        await using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync()){var name=r.GetString(0);var type=r.GetString(1);if(!row.ContainsKey(name))continue;type=type switch{"nvarchar"or"nchar"=>$"{type}({(Convert.ToInt32(r[2])<0?"max":(Convert.ToInt32(r[2])/2).ToString())})","varchar"or"char"or"varbinary"or"binary"=>$"{type}({(Convert.ToInt32(r[2])<0?"max":r[2].ToString())})","decimal"or"numeric"=>$"{type}({r[3]},{r[4]})","ntext"or"text"=>"nvarchar(max)",_=>type};cols.Add((name,type));}}
        var sql=$"INSERT dbo.{Q(table)}({string.Join(',',cols.Select(x=>Q(x.name)))}) VALUES({string.Join(',',cols.Select((x,i)=>"@v"+i))})";await using var cmd=new SqlCommand(sql,cn,tx);
        // The type name before '(' picks the conversion. JSON null becomes DBNull, bit is true for
        // JSON true or any nonzero number, and other types take the element's text.
        for(int i=0;i<cols.Count;i++){var el=row[cols[i].name];var type=cols[i].type.Split('(')[0];object? val=DBNull.Value;if(el.ValueKind!=JsonValueKind.Null)val=type switch{"int"or"tinyint"or"smallint"=>el.GetInt32(),"bigint"=>el.GetInt64(),"bit"=>el.ValueKind==JsonValueKind.True||el.ValueKind==JsonValueKind.Number&&el.GetDecimal()!=0,"decimal"or"numeric"or"money"or"smallmoney"=>el.GetDecimal(),"float"or"real"=>el.GetDouble(),"date"or"datetime"or"datetime2"or"smalldatetime"=>el.GetDateTime(),"datetimeoffset"=>el.GetDateTimeOffset(),"uniqueidentifier"=>el.GetGuid(),"binary"or"varbinary"=>el.GetBytesFromBase64(),_=>el.ToString()};
            cmd.Parameters.AddWithValue("@v"+i,val);
        }
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// nextRow is a StrongBox so its increments carry over between calls. If it holds 4, this row
    /// gets rbr 5.
    /// </summary>
    private static async Task Acc(SqlConnection cn,SqlTransaction tx,IEnumerable<SavedTable> tables,int journal,DateTime date,int newGk,StrongBox<int> nextRow,Stock stock,string account,decimal debit,decimal credit,string text)
    {
        // Single throws unless exactly one GlavnaKnjiga table is present, and First throws if it
        // has no rows.
        var row=Copy(tables.Single(x=>x.Name=="GlavnaKnjiga").Rows.First());
        row["brnal"]=J(newGk);row["rbr"]=J(++nextRow.Value);row["datnal"]=J(date.Date);row["konto"]=J(account.PadRight(9));row["TipAnalitike"]=J(stock.Tip);row["analitika"]=J(stock.Site);row["duguje"]=J(debit);row["potrazuje"]=J(credit);row["brojdok"]=J("ST-GK-"+journal);row["opis"]=J(text);row["valuta"]=J(date.Date);
        await InsertAsync(cn,tx,"GlavnaKnjiga",row);
    }

    /// <summary>
    /// Returns MAX+1, or 1 when no rows match. The where text is inserted as written, while args
    /// are bound as parameters.
    /// </summary>
    private static async Task<int> ScalarIntAsync(SqlConnection cn,SqlTransaction tx,string column,string table,string @where="",params (string name,object value)[] args)
    {var sql=$"SELECT ISNULL(MAX({Q(column)}),0)+1 FROM {Q(table)} {@where}";await using var cmd=new SqlCommand(sql,cn,tx);cmd.CommandTimeout=120;foreach(var a in args)cmd.Parameters.AddWithValue(a.name,a.value);return Convert.ToInt32(await cmd.ExecuteScalarAsync());}

    private static async Task<string> JsonAsync(SqlConnection cn,SqlTransaction tx,string sql,params (string,object?)[] args)
    {
        // The FOR JSON clause is removed so that rows are serialized here. Null columns stay as
        // null keys, and an empty result gives "[]".
        sql=sql.Replace(" FOR JSON PATH,INCLUDE_NULL_VALUES","");
        await using var cmd=new SqlCommand(sql,cn,tx);cmd.CommandTimeout=120;foreach(var a in args)cmd.Parameters.AddWithValue(a.Item1,a.Item2);
        var rows=new List<Dictionary<string,object?>>();await using var r=await cmd.ExecuteReaderAsync();
        while(await r.ReadAsync()){var d=new Dictionary<string,object?>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(d);}return JsonSerializer.Serialize(rows);
    }
}
