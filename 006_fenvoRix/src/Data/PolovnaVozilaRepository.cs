/*
 * Keeps the one-to-one binding between a goods article and a vehicle VIN, and the vehicle data
 * stored as JSON for each goods document, in two SQL Server tables that EnsureAsync creates on
 * demand. Public methods open their own connection. The internal static methods run on a caller's
 * connection and transaction, so their checks, row locks and writes commit or roll back with the
 * document. SaveAsync writes the vehicle data when a document is saved, ValidatePostingAsync
 * checks stock before posting, and ValidateRestoreAsync checks stock before a posted document is
 * reversed. Validate holds the field and item rules that the save and posting paths share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using FinansWpf.Services;
using System.Text.Json;
namespace FinansWpf.Data;
/// <summary>
/// SchemaSql only creates each table if it is missing, so running it repeatedly leaves existing
/// rows untouched; the UNIQUE VIN column stops two articles from sharing one VIN.
/// </summary>
public sealed class PolovnaVozilaRepository{readonly string _cs;public const string SchemaSql=@"
IF OBJECT_ID('dbo.FinansPolovnaVozila','U') IS NULL
 CREATE TABLE dbo.FinansPolovnaVozila(SIFROB int NOT NULL PRIMARY KEY,VIN nvarchar(32) NOT NULL UNIQUE);
IF OBJECT_ID('dbo.FinansVoziloDokument','U') IS NULL
 CREATE TABLE dbo.FinansVoziloDokument(
 TIPOBJ char(1) NOT NULL,SIFOBJ int NOT NULL,TIPDOK int NOT NULL,BRDOK int NOT NULL,
 SIFROB int NOT NULL, PODACI nvarchar(max) NOT NULL,
 KIF_DIO int NULL,KIF_RBR int NULL,
 CONSTRAINT PK_FinansVoziloDokument PRIMARY KEY(TIPOBJ,SIFOBJ,TIPDOK,BRDOK));";
 public PolovnaVozilaRepository(string cs){_cs=cs;}
 /// <summary>
 /// Runs SchemaSql on a fresh connection; ListAsync calls it first so its query never meets a
 /// missing table.
 /// </summary>
 public async Task EnsureAsync(){await using var cn=new SqlConnection(_cs);await cn.OpenAsync();await using var c=new SqlCommand(SchemaSql,cn);await c.ExecuteNonQueryAsync();}
 internal static void Key(SqlCommand c,RobniDokument d){c.Parameters.AddWithValue("@o",d.TipObj);c.Parameters.AddWithValue("@s",d.SifObj);c.Parameters.AddWithValue("@t",d.TipDok);c.Parameters.AddWithValue("@b",d.BrDok);}
 public async Task<PolovnoVozilo?> LoadAsync(RobniDokument d){await using var cn=new SqlConnection(_cs);await cn.OpenAsync();return await LoadAsync(cn,null,d);}
 /// <summary>
 /// If the table does not exist yet, this returns null instead of failing, which callers treat the
 /// same as a document with no vehicle.
 /// </summary>
 internal static async Task<PolovnoVozilo?> LoadAsync(SqlConnection cn,SqlTransaction? tr,RobniDokument d){await using(var exists=new SqlCommand("SELECT OBJECT_ID('dbo.FinansVoziloDokument','U')",cn,tr)){ var e=await exists.ExecuteScalarAsync(); if(e==null||e is DBNull) return null;}
  // A stored row whose JSON deserializes to null throws, while a missing row (non-string scalar)
  // returns null.
  await using var c=new SqlCommand("SELECT PODACI FROM dbo.FinansVoziloDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b",cn,tr);Key(c,d);var b=await c.ExecuteScalarAsync();return b is string a?JsonSerializer.Deserialize<PolovnoVozilo>(a)??throw new InvalidOperationException("Neispravni podaci vozila."):null;}
 internal static async Task SaveAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d){
  // With no schema, a plain document passes, but one carrying vehicle data is rejected.
  await using(var exists=new SqlCommand("SELECT OBJECT_ID('dbo.FinansPolovnaVozila','U')",cn,tr))
  { var b=await exists.ExecuteScalarAsync(); if(b==null||b is DBNull) { if(d.PolovnoVozilo!=null) throw new InvalidOperationException("Prvo otvori modul Polovna vozila radi pripreme sheme."); return; } }
  // A document without vehicle data may not use any article already bound to a VIN, so vehicle
  // articles cannot be moved outside this path.
  if(d.PolovnoVozilo==null) { foreach(var h in d.Stavke){ await using var exists=new SqlCommand("SELECT COUNT(*) FROM dbo.FinansPolovnaVozila WHERE SIFROB=@r",cn,tr); exists.Parameters.AddWithValue("@r",h.SifRob); if(Convert.ToInt32(await exists.ExecuteScalarAsync())>0) throw new InvalidOperationException("Za ovaj artikal/VIN koristi modul Polovna vozila."); } return; }
  Validate(d);var v=d.PolovnoVozilo!;
  // An article missing from Robe gives a null scalar and is rejected just like a service article
  // (BEZKOL true).
  await using(var bezKol=new SqlCommand("SELECT ISNULL(A.BEZKOL,0) FROM dbo.Robe R LEFT JOIN dbo.Asortimani A ON A.SIFASORT=R.ASORTIMAN WHERE R.SIFROB=@r",cn,tr)){bezKol.Parameters.AddWithValue("@r",v.SifRob);var b=await bezKol.ExecuteScalarAsync();if(b==null||Convert.ToBoolean(b))throw new InvalidOperationException("Vozilo mora biti robni artikal koji prati količinu, a ne usluga.");}
  // Only a positive-quantity purchase (TipDok 1) checks the seller; a partner that is not found,
  // or that is a VAT payer, is rejected.
  if(d.TipDok==1&&d.Stavke[0].Kolicina>0){ await using var pdvProdavca=new SqlCommand("SELECT ISNULL(PDV,0) FROM dbo.Komitenti WHERE TIP=@tk AND SIFRA=@sk",cn,tr); pdvProdavca.Parameters.AddWithValue("@tk",d.TipKom);pdvProdavca.Parameters.AddWithValue("@sk",d.KomitId); var b=await pdvProdavca.ExecuteScalarAsync(); if(b==null||Convert.ToBoolean(b)) throw new InvalidOperationException("Za ovaj otkup prodavac mora biti PDV neobveznik.");}
  // UPDLOCK and HOLDLOCK keep the binding row, or the gap where it would be, locked until the
  // transaction ends, so two saves cannot bind the same article at once.
  await using(var exists=new SqlCommand("SELECT VIN FROM dbo.FinansPolovnaVozila WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",cn,tr))
  { exists.Parameters.AddWithValue("@r",v.SifRob);var b=await exists.ExecuteScalarAsync();if(b is string s&&s!=v.Vin)throw new InvalidOperationException("Artikal je već vezan za drugi VIN. Svako vozilo mora imati zaseban artikal.");
    // A first binding happens only on a purchase, and only for an article with no stock card
    // entries, so every vehicle begins on a clean article.
    if(b==null) {
      if(d.TipDok!=1)throw new InvalidOperationException("Vozilo prvo mora imati otkup/kalkulaciju.");
      await using(var history=new SqlCommand("SELECT COUNT(*) FROM dbo.RobaKartica WHERE SIFROB=@r",cn,tr)){history.Parameters.AddWithValue("@r",v.SifRob);if(Convert.ToInt32(await history.ExecuteScalarAsync())>0)throw new InvalidOperationException("Odaberi nov, zaseban artikal za ovo vozilo. Artikal već ima robni promet.");}
      await using var ins=new SqlCommand("INSERT dbo.FinansPolovnaVozila(SIFROB,VIN) VALUES(@r,@vin)",cn,tr);ins.Parameters.AddWithValue("@r",v.SifRob);ins.Parameters.AddWithValue("@vin",v.Vin);await ins.ExecuteNonQueryAsync();
    } }
  // Delete-then-insert replaces any earlier vehicle row for this document key, so saving again
  // overwrites rather than duplicates.
  await using var c=new SqlCommand("DELETE dbo.FinansVoziloDokument WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b;\r\nINSERT dbo.FinansVoziloDokument(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,SIFROB,PODACI) VALUES(@o,@s,@t,@b,@r,@j);",cn,tr);
  // The audit entry is written inside the same transaction, so it rolls back together with the
  // vehicle row.
  Key(c,d);c.Parameters.AddWithValue("@r",v.SifRob);c.Parameters.AddWithValue("@j",JsonSerializer.Serialize(v));await c.ExecuteNonQueryAsync(); await DokumentAuditRepository.UpisiUTransakcijiAsync(cn,tr,d,Guid.NewGuid(),"SNIMI VOZILO","USPJEH",$"VIN {v.Vin}; artikal {v.SifRob}; otkup {v.OtkupnaCijena}; troškovi NC {v.KapitalizovaniTroskovi}; prodaja {v.ProdajnaCijena}; rabat KM {v.RabatKm}; režim {v.Rezim}");}
 /// <summary>
 /// Throws on the first rule broken; it has no database access, so the async paths can call it
 /// before locking.
 /// </summary>
 internal static void Validate(RobniDokument d)
 {var v=d.PolovnoVozilo?? throw new InvalidOperationException("Nedostaju podaci vozila.");
  if((d.TipObj!="M"&&d.TipObj!="V")||(d.TipDok!=1&&d.TipDok!=101)||d.Stavke.Count!=1)
   throw new InvalidOperationException("Vozila koriste pojedinačni otkup TIP 1 i prodaju TIP 101 u MP/VP objektu.");
  // The VIN must already be trimmed and upper case: " abc1" and "abc1" are both rejected, and the
  // 32-character limit matches the VIN column.
  if(string.IsNullOrWhiteSpace(v.Vin)||v.Vin.Length>32||v.Vin!=v.Vin.Trim().ToUpperInvariant())
   throw new InvalidOperationException("Unesi VIN/broj šasije bez početnih i završnih razmaka.");
  if(string.IsNullOrWhiteSpace(v.BrojUgovora)||v.OtkupnaCijena<=0)throw new InvalidOperationException("Ugovor i otkupna cijena su obavezni.");
  // Only purchases from non-VAT payers for resale pass; the regular VAT mode and fiscalized
  // vehicles are rejected.
  if(!v.NabavljenoOdNeobveznikaZaPreprodaju||v.Rezim==PoreskiRezimVozila.RedovniPdv)throw new InvalidOperationException("Ovaj modul je za domaći otkup od PDV neobveznika za preprodaju. Redovni PDV promet radi se zasebno.");
  if(v.Fiskalizovati)throw new InvalidOperationException("Poseban TRING postupak za vozila još nije povezan. Obični 17% fiskalni put se ne koristi.");
  var l=d.Stavke[0];var o=PolovnaVozilaObracun.Izracunaj(v);if(d.TipDok==101&&o.Naplata<=0)throw new InvalidOperationException("Prodajna cijena vozila mora biti veća od nule.");
  // The single item must match the calculation: the same article, quantity exactly 1 or -1, no
  // discount, and NC and price within 0.00001 of the values from PolovnaVozilaObracun.Izracunaj.
  if(l.SifRob!=v.SifRob||Math.Abs(l.Kolicina)!=1||l.Rabat!=0||Math.Abs((decimal)l.Nc-o.KnjigovodstvenaNc)>0.00001m||Math.Abs((decimal)l.Cijena-o.Naplata)>0.00001m)throw new InvalidOperationException("Stavka se ne slaže s kalkulacijom vozila. Izmjenu radi kroz modul Polovna vozila.");
 }
 /// <summary>
 /// With no stored vehicle row, the document goes through SaveAsync, which rejects plain documents
 /// that use a VIN-bound article.
 /// </summary>
 internal static async Task ValidatePostingAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
 { var v=await LoadAsync(cn,tr,d); if(v==null){ if(d.PolovnoVozilo!=null)throw new InvalidOperationException("Prvo snimi podatke vozila."); await SaveAsync(cn,tr,d); return; }
  // Comparing both objects serialized as JSON catches any field that was edited since the last
  // save.
  if(d.PolovnoVozilo==null||JsonSerializer.Serialize(v)!=JsonSerializer.Serialize(d.PolovnoVozilo))throw new InvalidOperationException("Podaci vozila su promijenjeni; ponovo učitaj dokument.");
  Validate(d);
  // The result is discarded; the query only takes the update lock on the binding row before the
  // stock reads below.
  await using(var l=new SqlCommand("SELECT SIFROB FROM dbo.FinansPolovnaVozila WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",cn,tr)){l.Parameters.AddWithValue("@r",v.SifRob);await l.ExecuteScalarAsync();}
  // For a positive sale, this object must hold exactly 1 unit, with an NC equal to the calculated
  // book NC.
  if(d.TipDok==101&&d.Stavke[0].Kolicina>0)
  { await using var l=new SqlCommand("SELECT ISNULL(KOLICINA,0),ISNULL(NC,0) FROM dbo.RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@o AND SIFOBJ=@s AND SIFROB=@r",cn,tr);
    l.Parameters.AddWithValue("@o",d.TipObj);l.Parameters.AddWithValue("@s",d.SifObj);l.Parameters.AddWithValue("@r",v.SifRob);await using var r=await l.ExecuteReaderAsync();
    if(!await r.ReadAsync()||Convert.ToDecimal(r[0])!=1m) throw new InvalidOperationException("Vozilo nije na stanju ovog objekta. Minus stanje nije dozvoljeno za VIN.");
    if(Math.Abs(Convert.ToDecimal(r[1])-PolovnaVozilaObracun.Izracunaj(v).KnjigovodstvenaNc)>0.00001m) throw new InvalidOperationException("NC odabrane nabavke (otkup + troškovi) ne odgovara vozilu na stanju. Odaberi odgovarajući knjiženi otkup; stara nabavka se ne smije koristiti za novu poresku razliku."); }
  // Projected total stock across all objects must stay 0 or 1. Example: stock 0 plus a purchase of
  // 1 gives 1, which passes; a second purchase gives 2, which fails; a sale of 1 from stock 1
  // gives 0.
  await using var tot=new SqlCommand("SELECT ISNULL(SUM(KOLICINA),0) FROM dbo.RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",cn,tr);tot.Parameters.AddWithValue("@r",v.SifRob);var s=Convert.ToDecimal(await tot.ExecuteScalarAsync())+(decimal)d.Stavke[0].Kolicina*(d.TipDok==1?1:-1);if(s<0||s>1)throw new InvalidOperationException("Vozilo ne može biti prodato bez stanja niti dvaput zaprimljeno. Provjeri promet VIN-a.");
 }
 /// <summary>
 /// Builds headers from the vehicle rows joined to RobaDokument, newest date first; documents with
 /// no header row are left out.
 /// </summary>
 public async Task<List<RobniDokument>> ListAsync(string tipObj,int sifObj)
 { await EnsureAsync(); var list=new List<RobniDokument>(); await using var cn=new SqlConnection(_cs);await cn.OpenAsync();
  await using var c=new SqlCommand(@"SELECT V.TIPDOK,V.BRDOK,D.DATUM,ISNULL(D.KNJIZENO,0),V.PODACI
FROM dbo.FinansVoziloDokument V JOIN dbo.RobaDokument D ON D.TIPOBJ=V.TIPOBJ AND D.SIFOBJ=V.SIFOBJ AND D.TIPDOK=V.TIPDOK AND D.BRDOK=V.BRDOK
WHERE V.TIPOBJ=@o AND V.SIFOBJ=@s ORDER BY D.DATUM DESC,V.TIPDOK,V.BRDOK DESC",cn);c.Parameters.AddWithValue("@o",tipObj);c.Parameters.AddWithValue("@s",sifObj);
  await using var r=await c.ExecuteReaderAsync();while(await r.ReadAsync())list.Add(new RobniDokument{TipObj=tipObj,SifObj=sifObj,TipDok=Convert.ToInt32(r[0]),BrDok=Convert.ToInt32(r[1]),Datum=Convert.ToDateTime(r[2]),Knjizeno=Convert.ToBoolean(r[3]),PolovnoVozilo=JsonSerializer.Deserialize<PolovnoVozilo>(r.GetString(4))});
  // Each header is then filled by FinansRepository.UcitajDokumentAsync, one call per document.
  foreach(var d in list) await new FinansRepository(_cs).UcitajDokumentAsync(d);
  return list;}
 /// <summary>
 /// Documents without stored vehicle data skip every check.
 /// </summary>
 internal static async Task ValidateRestoreAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
 { var v=await LoadAsync(cn,tr,d); if(v==null)return; await using(var l=new SqlCommand("SELECT SIFROB FROM dbo.FinansPolovnaVozila WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",cn,tr)){l.Parameters.AddWithValue("@r",v.SifRob);await l.ExecuteScalarAsync();}
  // Needs the quantity snapshot taken before this document was posted; if it is missing, the
  // reversal stops.
  await using var b=new SqlCommand("SELECT KOLICINA FROM dbo.FinansLagerPrijeDokumenta WHERE TIPOBJ=@o AND SIFOBJ=@s AND TIPDOK=@t AND BRDOK=@b AND SIFROB=@r",cn,tr);Key(b,d);b.Parameters.AddWithValue("@r",v.SifRob);var before=await b.ExecuteScalarAsync();if(before==null||before is DBNull)throw new InvalidOperationException("Nedostaje prethodno stanje VIN-a; automatski povrat nije moguć.");
  await using var stock=new SqlCommand("SELECT ISNULL(SUM(KOLICINA),0),ISNULL(SUM(CASE WHEN TIPOBJ=@o AND SIFOBJ=@s THEN KOLICINA ELSE 0 END),0)\r\nFROM dbo.RobaKolicina WITH(UPDLOCK,HOLDLOCK) WHERE SIFROB=@r",cn,tr);stock.Parameters.AddWithValue("@o",d.TipObj);stock.Parameters.AddWithValue("@s",d.SifObj);stock.Parameters.AddWithValue("@r",v.SifRob);
  // Projected total equals all stock minus this object's stock plus the snapshot. Example: this
  // object 0, another object 1, snapshot 1 gives 1 - 0 + 1 = 2, which is rejected.
  await using var r=await stock.ExecuteReaderAsync();await r.ReadAsync();decimal after=Convert.ToDecimal(r[0])-Convert.ToDecimal(r[1])+Convert.ToDecimal(before);if(after<0||after>1)throw new InvalidOperationException("Rasknjižavanje bi dupliralo VIN između objekata. Prvo poništi kasniji promet tog vozila u drugim objektima.");}}
