/*
 * Supporting queries and data shapes for automatic posting: reading a vehicle buyer's VAT flag and
 * location, and getting or creating the KUF/KIF document part for an object. Both queries run on
 * the connection and transaction the caller passes in, so their reads, locks and inserts commit or
 * roll back with the rest of the posting.
 */
using Microsoft.Data.SqlClient;
using FinansWpf.Models;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace FinansWpf.Services;

public sealed partial class AutomatskoKnjizenjeService
{
    /// <summary>
    /// Returns (VAT flag, location) only for location 0, 1 or 2: ISNULL turns a missing VAT value
    /// into false and a missing commune into -1. For example, a buyer with no matching Opstine row
    /// gets -1 and throws; LOKACIJA 3 also throws.
    /// </summary>
    private static async Task<(bool prepoznat,int lokacija)> DajVoziloKupcaAsync(SqlConnection cn,SqlTransaction tr,RobniDokument d)
    {
        await using var c=new SqlCommand("SELECT ISNULL(K.PDV,0),ISNULL(CONVERT(int,O.LOKACIJA),-1) FROM dbo.Komitenti K LEFT JOIN dbo.Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@tk AND K.SIFRA=@sk",cn,tr);c.Parameters.AddWithValue("@tk",d.TipKom);c.Parameters.AddWithValue("@sk",d.KomitId);await using var r=await c.ExecuteReaderAsync();if(!await r.ReadAsync())throw new InvalidOperationException("Kupac vozila ne postoji.");int lok=Convert.ToInt32(r[1]);if(lok<0)throw new InvalidOperationException($"Kupac {d.TipKom}{d.KomitId} nema ispravnu opštinu/lokaciju za KIF. U šifarniku kupaca odaberi njegovu opštinu s lokacijom FBiH, RS ili Brčko, pa ponovi knjiženje istog radnog računa.");if(lok>2)throw new InvalidOperationException("Ova verzija modula podržava domaću prodaju; kupac mora imati domaću opštinu/lokaciju.");return(Convert.ToBoolean(r[0]),lok);
    }
    private sealed class Konfig { public bool Aktivan, Gk, Kuf, Kif, Tkm; public string Vrsta=""; public string Nacin="ODMAH"; }
    private sealed class UlazSum { public decimal Fi, Ni, Porez, Pretporez, Iznos, Ruc, Zt, PdvProc; public string KontoDob="", NazivKom=""; }
    private sealed class IzlazSum { public decimal Gross, Tax, GoodsGross, GoodsTax, GoodsNc, ServiceGross, ServiceTax, Duzi; public bool KomitentPdv; public int Lokacija; public string KontoKup="", NazivKom=""; }
    private sealed class PrenosSum { public decimal Fi, Ni, Porez, Iznos, Duzi, Ruc, Zt; public int KomitId; public string TipKom=""; }
    private sealed class NivelacijaSum { public decimal Iznos, Porez; }
    private sealed record GkRed(string Konto,string TipAn,int Analitika,decimal Duguje,decimal Potrazuje,string OpisAnalitike);
    /// <summary>
    /// True only when the config is active, GK is on and Nacin is exactly "ODMAH", with
    /// case-sensitive string matching.
    /// </summary>
    private sealed record UvozniTrosak(string DokVrsta,string Broj,DateTime Datum,string TipKom,int SifKom,decimal Iznos,decimal JciOsnovica,decimal Pdv,bool UJci,bool UNc,bool PosebanKuf,decimal PdvOdbitakProc,string KontoTroska);static bool GkOdmah(Konfig cfg)=>cfg is{Aktivan:true,Gk:true,Nacin:"ODMAH"};
    /// <summary>
    /// Returns the highest existing part number rather than allocating a new one, and inserts part
    /// 1 only when the object has no rows for that type.
    /// </summary>
    private static async Task<int> DajIliKreirajDioAsync(SqlConnection cn,SqlTransaction tr,string tip,RobniDokument d,string opis)
    {
        // UPDLOCK with HOLDLOCK keeps the key range locked until the transaction ends, so two
        // postings for the same object cannot both miss the row and both insert part 1.
        await using(var sel=new SqlCommand("SELECT MAX(DIO) FROM dbo.KufKifDokument WITH (UPDLOCK,HOLDLOCK) WHERE TIP=@t AND TIPOBJ=@o AND SIFOBJ=@s",cn,tr))
        {
            sel.Parameters.AddWithValue("@t",tip);sel.Parameters.AddWithValue("@o",d.TipObj);sel.Parameters.AddWithValue("@s",d.SifObj);
            object? maks=await sel.ExecuteScalarAsync();
            // MAX over zero rows yields one NULL row, which arrives as DBNull rather than null.
            if(maks!=null&&maks!=DBNull.Value)return Convert.ToInt32(maks);
        }
        await using var ins=new SqlCommand("INSERT dbo.KufKifDokument(TIP,TIPOBJ,SIFOBJ,DIO,OPIS) VALUES(@t,@o,@s,1,@p)",cn,tr);
        ins.Parameters.AddWithValue("@t",tip);ins.Parameters.AddWithValue("@o",d.TipObj);ins.Parameters.AddWithValue("@s",d.SifObj);ins.Parameters.AddWithValue("@p",opis);
        await ins.ExecuteNonQueryAsync();
        return 1;
    }
}
