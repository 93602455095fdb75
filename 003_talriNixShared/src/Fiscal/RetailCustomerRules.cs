/*
 * Customer rules for fiscal sales: which document type codes count as sales, when a customer
 * counts as anonymous, and creating the shared customer K/0 if it is missing.
 */
using System.Data;
using System.Data.Common;

namespace talriNix.Shared.Fiscal;

public static class RetailCustomerRules{
 public static bool IsSalesDocument(int type)=>type is 101 or 102 or 103;
 public static bool IsAnonymous(string type,int id)=>!FiscalPaymentMapping.HasBuyer(type,id);
 public static async Task EnsurePhysicalPersonAsync(DbConnection cn){await using var tx=await cn.BeginTransactionAsync(IsolationLevel.Serializable);await using var c=cn.CreateCommand();c.Transaction=tx;
  // The exclusive app lock is owned by the transaction and waited for up to 10 seconds. Together
  // with UPDLOCK and HOLDLOCK on the check, it lets only one caller at a time test for K/0 and
  // create it. A negative lock result aborts with error 51000.
  c.CommandText="DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource='talriNix_Komitenti_K0',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000;\nIF @r<0 THROW 51000,'Kupac K/0 je zauzet.',1;\nIF NOT EXISTS(SELECT 1 FROM dbo.Komitenti WITH(UPDLOCK,HOLDLOCK) WHERE TIP='K' AND SIFRA=0)\nEXEC dbo.UpdateKomitent @tipK='K',@sifK=0,@n1=N'Fizičko lice',@n2='',@n3='',@n4='',@n5='',@n6='',@n7='',@posta='',@pdvBroj='0',@konto=NULL,@kontoPot=NULL,@opst=0,@novi=1,@pdv=0;";
  await c.ExecuteNonQueryAsync();await tx.CommitAsync();}
}
