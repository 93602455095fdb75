/*
 * Runs invoice mail delivery in the background and manages its SQL Server tables and settings.
 * InvoiceMailPump calls InvoiceMail.ProcessOneAsync in small batches on a fixed interval until it
 * is disposed. InvoiceDb builds parameterized commands, creates the tables under an application
 * lock, and keeps one JSON settings row with ID 1.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace talriNix.Shared.Invoices;
/// <summary>
/// Each round makes at most 10 ProcessOneAsync calls and stops early when State is EMPTY or
/// SKIPPED, then waits 30 seconds; errors in a round are swallowed so the loop keeps running, and
/// cancellation ends it at the loop check or when the delay throws.
/// </summary>
public sealed class InvoiceMailPump:IDisposable{readonly CancellationTokenSource cancellation=new();public InvoiceMailPump(Func<DbConnection> connection){_=Task.Run(async()=>{while(!cancellation.IsCancellationRequested){try{for(int i=0;i<10;i++){var state=(await InvoiceMail.ProcessOneAsync(connection,null,cancellation.Token)).State;if(state=="EMPTY" || state=="SKIPPED") break;}}catch{}try{await Task.Delay(TimeSpan.FromSeconds(30),cancellation.Token);}catch(OperationCanceledException){break;}}});}
 public void Dispose()=>cancellation.Cancel();}
public static class InvoiceDb{
 /// <summary>
 /// A null argument value is sent as DBNull.Value so that it reaches SQL as NULL.
 /// </summary>
 public static DbCommand Cmd(DbConnection cn,DbTransaction tx,string sql,params (string,object?)[] args){var c=cn.CreateCommand();c.Transaction=tx;c.CommandText=sql;foreach(var p in args){var q=c.CreateParameter();q.ParameterName=p.Item1;q.Value=p.Item2??DBNull.Value;c.Parameters.Add(q);}return c;}
 /// <summary>
 /// OBJECT_ID with type U returns NULL, which comes back as DBNull, unless dbo.&lt;table&gt; is a
 /// user table.
 /// </summary>
 public static async Task<bool> ExistsAsync(DbConnection cn,string table,DbTransaction? tx=null){await using var c=Cmd(cn,tx,"SELECT OBJECT_ID(@name,'U')",("@name","dbo."+table));return await c.ExecuteScalarAsync() is not null and not DBNull;}
 /// <summary>
 /// The exclusive app lock is owned by the transaction and released at COMMIT, so concurrent setups
 /// run one at a time; a negative sp_getapplock result after the 10-second wait rolls back and
 /// throws error 51000.
 /// </summary>
 public static async Task EnsureAsync(DbConnection cn){await using var c=Cmd(cn,null,"""
BEGIN TRAN;
DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource='talriNix_InvoiceDelivery_schema',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000;
IF @r<0 BEGIN ROLLBACK; THROW 51000,'Podešenja slanja su zauzeta.',1; END;
IF OBJECT_ID('dbo.talriNix_InvoiceOptions','U') IS NULL
CREATE TABLE dbo.talriNix_InvoiceOptions(ID int NOT NULL PRIMARY KEY,SettingsJson nvarchar(max) NOT NULL);
IF OBJECT_ID('dbo.talriNix_InvoiceMail','U') IS NULL
CREATE TABLE dbo.talriNix_InvoiceMail(
ID uniqueidentifier NOT NULL PRIMARY KEY,SourceKey nvarchar(240) NOT NULL,DeliveryKey nvarchar(300) NOT NULL UNIQUE,
CustomerType char(1) NOT NULL,CustomerId int NOT NULL,Recipient nvarchar(254) NOT NULL,
Subject nvarchar(255) NOT NULL,Body nvarchar(4000) NOT NULL,FileName nvarchar(180) NOT NULL,Pdf varbinary(max) NOT NULL,
MessageId nvarchar(200) NOT NULL,State varchar(20) NOT NULL,LastError nvarchar(1000) NOT NULL DEFAULT '',
QueuedAt datetime2 NOT NULL DEFAULT SYSDATETIME(),SentAt datetime2 NULL);
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.talriNix_InvoiceMail') AND name='IX_InvoiceMail_Pending')
CREATE INDEX IX_InvoiceMail_Pending ON dbo.talriNix_InvoiceMail(State,QueuedAt,ID);
COMMIT;
""");await c.ExecuteNonQueryAsync();}
 /// <summary>
 /// A missing table, a missing row or JSON that deserializes to null all return default options.
 /// </summary>
 public static async Task<InvoiceOptions> LoadOptionsAsync(DbConnection cn,DbTransaction? tx=null){if(!await ExistsAsync(cn,"talriNix_InvoiceOptions",tx))return new();await using var c=Cmd(cn,tx,"SELECT SettingsJson FROM dbo.talriNix_InvoiceOptions WHERE ID=1");return await c.ExecuteScalarAsync() is string j?JsonSerializer.Deserialize<InvoiceOptions>(j)??new():new();}
 /// <summary>
 /// UPDLOCK with HOLDLOCK keeps key 1 locked from the existence check until the write, so two
 /// concurrent saves cannot both take the INSERT branch.
 /// </summary>
 public static async Task SaveOptionsAsync(DbConnection cn,InvoiceOptions options){await EnsureAsync(cn);await using var tx=await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);await using(var c=Cmd(cn,tx,"IF EXISTS(SELECT 1 FROM dbo.talriNix_InvoiceOptions WITH(UPDLOCK,HOLDLOCK) WHERE ID=1)\nUPDATE dbo.talriNix_InvoiceOptions SET SettingsJson=@j WHERE ID=1 ELSE INSERT dbo.talriNix_InvoiceOptions(ID,SettingsJson) VALUES(1,@j)",("@j",JsonSerializer.Serialize(options)))){await c.ExecuteNonQueryAsync();await tx.CommitAsync();}}
}
