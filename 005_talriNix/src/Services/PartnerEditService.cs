using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Invoices;

namespace talriNix.Services;

/// <summary>Čitanje i snimanje komitenta (dbo.Komitenti) i izbor opštine za PartnerEditWindow.</summary>
public sealed class PartnerEditService
{
    private static SqlConnection Open()
    {
        if (AppSession.Firma is null) throw new InvalidOperationException("Nije odabrana poslovna baza.");
        return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
    }

    public async Task<PartnerEditModel> LoadAsync(string tip, int sifra)
    {
        await using var cn = Open();
        await cn.OpenAsync();
        PartnerEditModel model;
        await using (var cmd = new SqlCommand("""
SELECT TIP,SIFRA,ISNULL(NAZ1,'') NAZ1,ISNULL(NAZ2,'') NAZ2,ISNULL(NAZ3,'') NAZ3,ISNULL(NAZ4,'') NAZ4,ISNULL(NAZ5,'') NAZ5,
       ISNULL(NAZ6,'') NAZ6,ISNULL(NAZ7,'') NAZ7,ISNULL(POSTA,'') POSTA,ISNULL(PDVBROJ,'') PDVBROJ,ISNULL(PDV,0) PDV,
       ISNULL(KONTO,'') KONTO,ISNULL(PROTUKONTO,'') PROTUKONTO,ISNULL(SIFOPST,0) SIFOPST
FROM dbo.Komitenti WHERE TIP=@t AND SIFRA=@s
""", cn))
        {
            cmd.Parameters.AddWithValue("@t", tip);
            cmd.Parameters.AddWithValue("@s", sifra);
            await using var rd = await cmd.ExecuteReaderAsync();
            if (!await rd.ReadAsync()) throw new InvalidOperationException($"Komitent {tip}/{sifra} nije pronađen.");
            string S(string c) => rd[c].ToString()?.Trim() ?? "";
            model = new PartnerEditModel
            {
                Tip = S("TIP"), Sifra = Convert.ToInt32(rd["SIFRA"]), Naz1 = S("NAZ1"), Naz2 = S("NAZ2"), Naz3 = S("NAZ3"), Naz4 = S("NAZ4"),
                Naz5 = S("NAZ5"), Naz6 = S("NAZ6"), Naz7 = S("NAZ7"), Posta = S("POSTA"), PdvBroj = S("PDVBROJ"),
                PdvObveznik = Convert.ToInt32(rd["PDV"]) != 0, Konto = S("KONTO"), ProtuKonto = S("PROTUKONTO"), SifOpst = Convert.ToInt32(rd["SIFOPST"])
            };
        }
        model.Mail = await CustomerContact.ReadAsync(cn, model.Tip, model.Sifra);
        return model;
    }

    public async Task<List<MunicipalityItem>> GetMunicipalitiesAsync()
    {
        await using var cn = Open();
        await cn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT SIFRA,ISNULL(NAZIV,'') NAZIV FROM dbo.Opstine ORDER BY NAZIV,SIFRA", cn);
        var list = new List<MunicipalityItem>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
            list.Add(new MunicipalityItem { Id = Convert.ToInt32(rd["SIFRA"]), Naziv = rd["NAZIV"].ToString() ?? "" });
        return list;
    }

    public async Task SaveAsync(PartnerEditModel m)
    {
        if (string.IsNullOrWhiteSpace(m.Naz1)) throw new InvalidOperationException("Unesite naziv komitenta.");
        await using var cn = Open();
        await cn.OpenAsync();
        await CustomerContact.EnsureAsync(cn);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync();
        try
        {
            await using (var cmd = new SqlCommand("""
UPDATE dbo.Komitenti SET NAZ1=@n1,NAZ2=@n2,NAZ3=@n3,NAZ4=@n4,NAZ5=@n5,NAZ6=@n6,NAZ7=@n7,POSTA=@posta,PDVBROJ=@jib,PDV=@pdv,
 KONTO=@k,PROTUKONTO=@pk,SIFOPST=@op,SYNC=0 WHERE TIP=@t AND SIFRA=@s
""", cn, tx))
            {
                foreach (var (name, value) in new[] { ("@n1", m.Naz1), ("@n2", m.Naz2), ("@n3", m.Naz3), ("@n4", m.Naz4), ("@n5", m.Naz5), ("@n6", m.Naz6),
                             ("@n7", m.Naz7), ("@posta", m.Posta), ("@jib", m.PdvBroj), ("@k", m.Konto), ("@pk", m.ProtuKonto), ("@t", m.Tip) })
                    cmd.Parameters.AddWithValue(name, (value ?? "").Trim());
                cmd.Parameters.AddWithValue("@pdv", m.PdvObveznik ? 1 : 0);
                cmd.Parameters.AddWithValue("@op", m.SifOpst);
                cmd.Parameters.AddWithValue("@s", m.Sifra);
                if (await cmd.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException($"Komitent {m.Tip}/{m.Sifra} nije pronađen.");
            }
            await CustomerContact.SaveAsync(cn, tx, m.Tip, m.Sifra, m.Mail);
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }
}
