/*
 * Data access for the municipality, client-vehicle, goods and tariff tables, each method opening
 * and disposing its own SQL Server connection, apart from the private default-vehicle helper,
 * which runs on a connection and optional transaction supplied by its caller. Every write checks
 * access through UserAccess before it touches the database. Vehicle number 0 is the base record
 * for every client: the schema method creates the vehicle table and fills in any missing base
 * rows, the default-vehicle methods add one per client on demand, and deletion refuses it. The
 * goods lookups return rows with NULL columns replaced by fixed defaults, so callers get empty
 * strings or zeros rather than DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// Inserts or updates a municipality row keyed by SIFRA, with nova choosing which; the access
    /// check runs first and receives the same flag, so a failing check stops the method before a
    /// connection opens. The update does not check the affected row count, so an unknown SIFRA
    /// changes nothing and raises no error.
    /// </summary>
    public async Task SnimiOpstinuAsync(Opstina o, bool nova)
    {
        await UserAccess.DemandMasterAsync(_cs, nova);
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        var sql = nova
            ? "INSERT INTO Opstine(SIFRA,NAZIV,LOKACIJA) VALUES(@s,@n,@l)"
            : "UPDATE Opstine SET NAZIV=@n,LOKACIJA=@l WHERE SIFRA=@s";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@s", o.Sifra);
        cmd.Parameters.AddWithValue("@n", o.Naziv);
        cmd.Parameters.AddWithValue("@l", o.Lokacija);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates the vehicle table when it is absent, otherwise adds any missing columns; the key
    /// columns get defaults so NOT NULL can be added to a table that already holds rows. The batch
    /// is written to be rerun: the backfill insert is guarded by NOT EXISTS. It runs in order:
    /// table, then base vehicle 0 for every client of type K, M, V, S or G, then opening documents.
    /// Because M and V clients get vehicle 0 before the UPDATE, the opening documents of type M/V
    /// objects can point at their own object and vehicle 0. The UPDATE touches only objects that
    /// exist in Komitenti.
    /// </summary>
    public async Task OsigurajKomitentiVozilaShemuAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.KomitentiVozila', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.KomitentiVozila
    (
        TIPKOM char(1) NOT NULL,
        SIFKOM int NOT NULL,
        SIFRA int NOT NULL,
        TIP char(1) NULL,
        REGOZNAKA nvarchar(30) NULL,
        MARKA nvarchar(80) NULL,
        OPIS nvarchar(200) NULL,
        SYNC tinyint NULL CONSTRAINT DF_KomitentiVozila_SYNC DEFAULT(0),
        CONSTRAINT PK_KomitentiVozila PRIMARY KEY (TIPKOM,SIFKOM,SIFRA)
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.KomitentiVozila','TIPKOM') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD TIPKOM char(1) NOT NULL CONSTRAINT DF_KomitentiVozila_TIPKOM DEFAULT('-');
    IF COL_LENGTH('dbo.KomitentiVozila','SIFKOM') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD SIFKOM int NOT NULL CONSTRAINT DF_KomitentiVozila_SIFKOM DEFAULT(0);
    IF COL_LENGTH('dbo.KomitentiVozila','SIFRA') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD SIFRA int NOT NULL CONSTRAINT DF_KomitentiVozila_SIFRA DEFAULT(0);
    IF COL_LENGTH('dbo.KomitentiVozila','TIP') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD TIP char(1) NULL;
    IF COL_LENGTH('dbo.KomitentiVozila','REGOZNAKA') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD REGOZNAKA nvarchar(30) NULL;
    IF COL_LENGTH('dbo.KomitentiVozila','MARKA') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD MARKA nvarchar(80) NULL;
    IF COL_LENGTH('dbo.KomitentiVozila','OPIS') IS NULL
        ALTER TABLE dbo.KomitentiVozila ADD OPIS nvarchar(200) NULL;
END;

-- V3.01: osnovno vozilo 0 mora imati stvarnog roditelja u Komitenti.
-- Dopuni sve postojeće K/M/V/S/G komitente/objekte koji ga nemaju.
INSERT INTO dbo.KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS)
SELECT K.TIP,K.SIFRA,0,'-','NEPOZNATO','',''
FROM dbo.Komitenti K
WHERE K.TIP IN ('K','M','V','S','G')
  AND NOT EXISTS (
      SELECT 1 FROM dbo.KomitentiVozila KV
      WHERE KV.TIPKOM=K.TIP AND KV.SIFKOM=K.SIFRA AND KV.SIFRA=0
  );

-- Početno stanje MP/VP nema poslovnog partnera, ali legacy FK RobaDokument ->
-- KomitentiVozila zahtijeva važeću tehničku vezu. Koristi vlastiti objekat + vozilo 0.
UPDATE D
SET TIPKOM=D.TIPOBJ, KOMITID=D.SIFOBJ, VOZILOID=0
FROM dbo.RobaDokument D
WHERE D.TIPDOK=0
  AND D.TIPOBJ IN ('M','V')
  AND EXISTS (
      SELECT 1 FROM dbo.Komitenti K
      WHERE K.TIP=D.TIPOBJ AND K.SIFRA=D.SIFOBJ
  );
", cn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Public entry point that opens its own connection and runs the helper below with no
    /// transaction.
    /// </summary>
    public async Task OsigurajDefaultVoziloAsync(string tipKom, int sifKom)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await OsigurajDefaultVoziloAsync(cn, null, tipKom, sifKom);
    }

    /// <summary>
    /// Adds vehicle 0 for a client only when the client exists in Komitenti and has no vehicle 0
    /// yet. A blank, null or "-" type and a negative code are ignored without error. UPDLOCK with
    /// HOLDLOCK keeps the checked key range locked, so a concurrent caller waits rather than also
    /// passing the NOT EXISTS test. Passing tr lets the insert share a caller's transaction.
    /// </summary>
    private static async Task OsigurajDefaultVoziloAsync(SqlConnection cn, SqlTransaction? tr, string tipKom, int sifKom)
    {
        tipKom = (tipKom ?? "").Trim();
        if (string.IsNullOrWhiteSpace(tipKom) || tipKom == "-" || sifKom < 0)
            return;
        await using var c = new SqlCommand(@"
IF EXISTS(SELECT 1 FROM Komitenti WHERE TIP=@t AND SIFRA=@k)
AND NOT EXISTS(SELECT 1 FROM KomitentiVozila WITH(UPDLOCK,HOLDLOCK) WHERE TIPKOM=@t AND SIFKOM=@k AND SIFRA=0)
BEGIN
    INSERT INTO KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS)
    VALUES(@t,@k,0,'-','NEPOZNATO','','');
END", cn, tr);
        c.Parameters.AddWithValue("@t", tipKom);
        c.Parameters.AddWithValue("@k", sifKom);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Lists a client's vehicles ordered by SIFRA, so vehicle 0 comes first when present. NULL type
    /// becomes "-" and NULL text columns become empty strings, all trimmed.
    /// </summary>
    public async Task<List<Vozilo>> DajVozilaAsync(string tipKom, int sifKom)
    {
        var list = new List<Vozilo>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c = new SqlCommand("SELECT TIPKOM,SIFKOM,SIFRA,ISNULL(TIP,'-'),ISNULL(REGOZNAKA,''),ISNULL(MARKA,''),ISNULL(OPIS,'') FROM KomitentiVozila WHERE TIPKOM=@t AND SIFKOM=@k ORDER BY SIFRA", cn);
        c.Parameters.AddWithValue("@t", tipKom);
        c.Parameters.AddWithValue("@k", sifKom);
        await using var r = await c.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new Vozilo{TipKom=Convert.ToString(r.GetValue(0))?.Trim() ?? tipKom, SifKom=Convert.ToInt32(r.GetValue(1)), Sifra=Convert.ToInt32(r.GetValue(2)), Tip=Convert.ToString(r.GetValue(3))?.Trim() ?? "-", RegOznaka=Convert.ToString(r.GetValue(4))?.Trim() ?? "", Marka=Convert.ToString(r.GetValue(5))?.Trim() ?? "", Opis=Convert.ToString(r.GetValue(6))?.Trim() ?? ""});
        return list;
    }

    /// <summary>
    /// Next vehicle number for one client: MAX+1, where the ISNULL fallback of -1 makes a client
    /// with no vehicles yield 0; with vehicles 0 and 3 it yields 4.
    /// </summary>
    public async Task<int> DajNovuSifruVozilaAsync(string tipKom, int sifKom)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c=new SqlCommand("SELECT ISNULL(MAX(SIFRA),-1)+1 FROM KomitentiVozila WHERE TIPKOM=@t AND SIFKOM=@k",cn);
        c.Parameters.AddWithValue("@t",tipKom);
        c.Parameters.AddWithValue("@k",sifKom);
        var x=await c.ExecuteScalarAsync();
        return Convert.ToInt32(x);
    }

    /// <summary>
    /// Inserts or updates a vehicle by the key TIPKOM, SIFKOM and SIFRA; the update changes only
    /// the descriptive columns, so the key values in v must already match a row.
    /// </summary>
    public async Task SnimiVoziloAsync(Vozilo v, bool novo)
    {
        await UserAccess.DemandMasterAsync(_cs, novo);
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        var sql=novo
            ? "INSERT INTO KomitentiVozila(TIPKOM,SIFKOM,SIFRA,TIP,REGOZNAKA,MARKA,OPIS) VALUES(@t,@k,@s,@tip,@r,@m,@o)"
            : "UPDATE KomitentiVozila SET TIP=@tip,REGOZNAKA=@r,MARKA=@m,OPIS=@o WHERE TIPKOM=@t AND SIFKOM=@k AND SIFRA=@s";
        await using var c=new SqlCommand(sql,cn);
        c.Parameters.AddWithValue("@t",v.TipKom);
        c.Parameters.AddWithValue("@k",v.SifKom);
        c.Parameters.AddWithValue("@s",v.Sifra);
        c.Parameters.AddWithValue("@tip",v.Tip);
        c.Parameters.AddWithValue("@r",v.RegOznaka);
        c.Parameters.AddWithValue("@m",v.Marka);
        c.Parameters.AddWithValue("@o",v.Opis);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The access check runs before the vehicle 0 guard, so a caller without rights is stopped
    /// before the guard is reached; vehicle 0 is always refused with InvalidOperationException.
    /// </summary>
    public async Task ObrisiVoziloAsync(Vozilo v)
    {
        await UserAccess.DemandMasterAsync(_cs, false);
        if (v.Sifra==0)
            throw new InvalidOperationException("Osnovno vozilo šifra 0 se ne briše.");
        await using var cn=new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var c=new SqlCommand("DELETE FROM KomitentiVozila WHERE TIPKOM=@t AND SIFKOM=@k AND SIFRA=@s",cn);
        c.Parameters.AddWithValue("@t",v.TipKom);
        c.Parameters.AddWithValue("@k",v.SifKom);
        c.Parameters.AddWithValue("@s",v.Sifra);
        await c.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Goods search for one store object, returning at most 500 rows with stock and prices taken
    /// from that object's RobaKolicina row.
    /// </summary>
    public async Task<List<Roba>> DajTrazeneRobeAsync(
        string tipObj, int sifObj,
        int proizvod, int asortiman,
        string nazivPocinje, string sadrzi, string katalog,
        bool brza = false, int max = 500)
    {
        // Requires view rights on the object whose quantities are read.
        await UserAccess.DemandAsync(_cs, tipObj, sifObj, talriNix.Shared.Security.RightAction.View);
        var result = new List<Roba>();
        // Null filters become empty strings, and an empty string switches off its filter in the
        // SQL.
        var q = (nazivPocinje ?? "").Trim();
        var any = (sadrzi ?? "").Trim();
        var kat = (katalog ?? "").Trim();

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        // Filters: proizvod above 1 or asortiman below 0 disables that filter. A non-empty q
        // matches name, barcode or code text by prefix, and with brza the name may also contain q
        // anywhere. The LEFT JOIN keeps goods without a stock row for the object, with quantity
        // and prices read as 0. Ordering puts an exact code match first, then an exact barcode
        // match, then the rest by code: with q "12", item 12 comes first, then goods whose barcode
        // is "12", then codes such as 120 or 1234.
        var sql = @"
SELECT TOP (@max) R.SIFROB,ISNULL(R.BARKOD,'') BARKOD,ISNULL(R.NAZIV,'') NAZIV,ISNULL(R.JMJ,'') JMJ,
       ISNULL(T.TAR,'') TAR,ISNULL(T.PPP,0) PPP,ISNULL(K.KOLICINA,0) KOLICINA,ISNULL(K.FC,0) FC,
       ISNULL(K.NC,0) NC,ISNULL(K.CIJENA,0) CIJENA,ISNULL(R.ASORTIMAN,0) ASORTIMAN,
       ISNULL(R.PROIZVOD,0) PROIZVOD,ISNULL(R.KATID,'') KATID,ISNULL(R.ZAUSTAVI,0) ZAUSTAVI
FROM Robe R
LEFT JOIN Tarife T ON T.SIFTAR=R.TARID
LEFT JOIN RobaKolicina K ON K.SIFROB=R.SIFROB AND K.TIPOBJ=@tipObj AND K.SIFOBJ=@sifObj
WHERE (@proizvod>1 OR ISNULL(R.PROIZVOD,0)=@proizvod)
  AND (@asortiman<0 OR ISNULL(R.ASORTIMAN,0)=@asortiman)
  AND (@q='' OR (@brza=1 AND R.NAZIV LIKE @anyQuery) OR R.NAZIV LIKE @qStart OR ISNULL(R.BARKOD,'') LIKE @qStart OR CONVERT(varchar(20),R.SIFROB) LIKE @qStart)
  AND (@any='' OR R.NAZIV LIKE @anyLike OR ISNULL(R.BARKOD,'') LIKE @anyLike)
  AND (@kat='' OR ISNULL(R.KATID,'') LIKE @katLike OR ISNULL(R.BARKOD,'') LIKE @katLike)
ORDER BY CASE WHEN @q<>'' AND CONVERT(varchar(20),R.SIFROB)=@q THEN 0 WHEN @q<>'' AND ISNULL(R.BARKOD,'')=@q THEN 1 ELSE 2 END,R.SIFROB";

        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@tipObj", tipObj);
        cmd.Parameters.AddWithValue("@sifObj", sifObj);
        cmd.Parameters.AddWithValue("@proizvod", proizvod);
        cmd.Parameters.AddWithValue("@asortiman", asortiman);
        // TOP takes the clamped value: max 0 becomes 1 and 1000 becomes 500.
        cmd.Parameters.AddWithValue("@max", Math.Clamp(max, 1, 500));
        cmd.Parameters.AddWithValue("@brza", brza);
        // Contains pattern, used only when brza is set.
        cmd.Parameters.AddWithValue("@anyQuery", "%" + q + "%");
        cmd.Parameters.AddWithValue("@q", q);
        cmd.Parameters.AddWithValue("@qStart", q + "%");
        cmd.Parameters.AddWithValue("@any", any);
        cmd.Parameters.AddWithValue("@anyLike", "%" + any + "%");
        cmd.Parameters.AddWithValue("@kat", kat);
        cmd.Parameters.AddWithValue("@katLike", "%" + kat + "%");
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            result.Add(new Roba
            {
                SifRob = Convert.ToInt32(rd["SIFROB"]),
                BarKod = Convert.ToString(rd["BARKOD"])?.Trim() ?? "",
                Naziv = Convert.ToString(rd["NAZIV"])?.Trim() ?? "",
                Jmj = Convert.ToString(rd["JMJ"])?.Trim() ?? "",
                Tarifa = Convert.ToString(rd["TAR"])?.Trim() ?? "",
                PdvProc = Convert.ToDouble(rd["PPP"]),
                Kolicina = Convert.ToDouble(rd["KOLICINA"]),
                Fc = Convert.ToDouble(rd["FC"]),
                Nc = Convert.ToDouble(rd["NC"]),
                Cijena = Convert.ToDouble(rd["CIJENA"]),
                Asortiman = Convert.ToInt32(rd["ASORTIMAN"]),
                Proizvod = Convert.ToInt32(rd["PROIZVOD"]),
                KatId = Convert.ToString(rd["KATID"])?.Trim() ?? "",
                Zaustavi = Convert.ToInt32(rd["ZAUSTAVI"]) != 0
            });
        return result;
    }
    /// <summary>
    /// Loads every tariff ordered by SIFTAR; NULL accounts become "0", NULL rates 0 and a NULL
    /// fiscal id 1.
    /// </summary>
    public async Task<List<Tarifa>> DajTarifeAsync()
    {
        var list = new List<Tarifa>();
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        await using var cmd = new SqlCommand(
            "SELECT SIFTAR,ISNULL(TAR,''),ISNULL(OPIS,''),ISNULL(PPP,0),ISNULL(PPU,0),ISNULL(KONTO,'0'),ISNULL(KONTOOB,'0'),ISNULL(ZIROPPP,''),ISNULL(ZIROPPU,''),ISNULL(FISKID,1) FROM Tarife ORDER BY SIFTAR",
            cn);

        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            list.Add(new Tarifa
            {
                SifTar = Convert.ToInt32(rd.GetValue(0)),
                Tar = Convert.ToString(rd.GetValue(1))?.Trim() ?? "",
                Opis = Convert.ToString(rd.GetValue(2))?.Trim() ?? "",
                Ppp = Convert.ToDouble(rd.GetValue(3)),
                Ppu = Convert.ToDouble(rd[4]),
                Konto = Convert.ToString(rd[5])?.Trim() ?? "0",
                KontoOb = Convert.ToString(rd[6])?.Trim() ?? "0",
                ZiroPpp = Convert.ToString(rd[7])?.Trim() ?? "",
                ZiroPpu = Convert.ToString(rd[8])?.Trim() ?? "",
                FiskId = Convert.ToInt32(rd[9])
            });

        return list;
    }

    /// <summary>
    /// Next goods code as MAX+1, giving 1 on an empty Robe table.
    /// </summary>
    public async Task<int> DajNovuSifruRobeAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT ISNULL(MAX(SIFROB),0)+1 FROM Robe", cn);
        var x = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(x);
    }
    /// <summary>
    /// Highest goods code, never below 1: an empty table yields 1 through ISNULL, and Math.Max also
    /// lifts a zero or negative maximum to 1.
    /// </summary>
    public async Task<int> DajMaxSifruRobeAsync()
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT ISNULL(MAX(SIFROB),1) FROM Robe", cn);
        var x = await cmd.ExecuteScalarAsync();
        return Math.Max(1, Convert.ToInt32(x));
    }

    /// <summary>
    /// Detail fields of one item. An unknown code returns defaults (tariff 1, pack 1, everything
    /// else zero, empty or false) rather than throwing. NULL pack reads as 1 and the other NULL
    /// columns as 0 or an empty string.
    /// </summary>
    public async Task<(int TarifaId, double MinKol, double Pak, int Proizvod, string KatId, int Asortiman, bool Zaustavi)> DajDetaljeRobeAsync(int sifRob)
    {
        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT TARID,ISNULL(MINKOL,0),ISNULL(PAK,1),ISNULL(PROIZVOD,0),ISNULL(KATID,''),ISNULL(ASORTIMAN,0),ISNULL(ZAUSTAVI,0) FROM Robe WHERE SIFROB=@s", cn);
        cmd.Parameters.AddWithValue("@s", sifRob);
        await using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync())
            return (1, 0, 1, 0, "", 0, false);
        return (Convert.ToInt32(rd.GetValue(0)), Convert.ToDouble(rd.GetValue(1)), Convert.ToDouble(rd.GetValue(2)), Convert.ToInt32(rd.GetValue(3)), Convert.ToString(rd.GetValue(4))?.Trim() ?? "", Convert.ToInt32(rd.GetValue(5)), Convert.ToInt32(rd.GetValue(6)) != 0);
    }


}
