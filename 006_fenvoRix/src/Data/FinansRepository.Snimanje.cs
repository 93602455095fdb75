/*
 * Saves a goods document by deleting every row stored under its four-part key (object type, object
 * code, document type, number) and reinserting the header and items inside one SQL transaction.
 * Access, transfer-destination, margin and period-lock checks run first, then a start audit entry
 * is written and the customer fields are normalised. Inside the transaction a new document gets
 * the next number under range locks, while an existing one must not be booked or fiscalised and
 * its header changes are collected for the audit. One audit id links the start entry to the
 * success or failure entry written after commit or rollback.
 */
using talriNix.Shared.Fiscal;
using FinansWpf.Models;
using FinansWpf.Services;
using Microsoft.Data.SqlClient;

namespace FinansWpf.Data;

public sealed partial class FinansRepository
{
    /// <summary>
    /// When newOnly is false the caller must already have set d.BrDok, because every keyed query
    /// uses it. The mult value goes into each item row unchanged, and a correction link is written
    /// only when both correction and role are given.
    /// </summary>
    public async Task SnimiDokumentAsync(RobniDokument d, int mult = 1, bool newOnly = false,
        FiscalCorrection? correction = null, string? role = null)
    {
        // 3.4.5: provjera prava karakteristična za režim.
        await UserAccess.DemandSaveAsync(_cs, d.TipObj, d.SifObj, d.TipDok, d.BrDok, newOnly);
        // 3.1.8: prijenosnica u POS ne smije osloniti se
        // na izbor grid-reda poslovnice.
        RobniDocumentRules.ValidateTransferDestination(d.TipObj, d.SifObj, d.TipDok, d.TipKom, d.KomitId);
        // These checks run before the start audit entry, so a failure here leaves no audit record
        // and opens no transaction.
        await ProvjeriMinimalneMarzeAsync(d);
        await new PeriodLockRepository(_cs).ProvjeriDozvoluAsync(d.Datum, "snimanje dokumenta");

        var audit = new DokumentAuditRepository(_cs);
        var auditId = Guid.NewGuid();
        var auditMessage =
            $"Komitent: {d.TipKom}/{d.KomitId}; način plaćanja UID {d.UplataId}; stavki: {d.Stavke.Count}";
        // The same auditId is passed to the success and failure entries so all three can be
        // matched.
        await audit.UpisiSigurnoAsync(d, auditId, "SNIMI", "POČETAK", auditMessage);

        // Stari tipovi dokumenata nemaju kupca, ali POS ruta još ovisi o TipKom/KomitId.
        if (d.TipDok == 0 && (d.TipObj == "M" || d.TipObj == "V"))
        {
            // The customer is copied from the object itself, e.g. TipObj "M", SifObj 5 becomes
            // TipKom "M", KomitId 5, with vehicle 0.
            d.TipKom = d.TipObj;
            d.KomitId = d.SifObj;
            d.VoziloId = 0;
        }
        if (RetailCustomerRules.IsSalesDocument(d.TipDok) && RetailCustomerRules.IsAnonymous(d.TipKom, d.KomitId))
        {
            // Anonymous sales documents are stored under customer K/0, and the call below runs on
            // its own connection, not in the save transaction opened later.
            d.TipKom = "K";
            d.KomitId = 0;
            d.VoziloId = 0;
            await using var buyer = new SqlConnection(_cs);
            await buyer.OpenAsync();
            await RetailCustomerRules.EnsurePhysicalPersonAsync(buyer);
        }

        // Called after both customer rewrites so it sees the final TipKom/KomitId.
        await OsigurajDefaultVoziloAsync(d.TipKom, d.KomitId);

        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        await using var transaction = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            // 3.2.1: numeraciju zaključaj i drži zaključanom sve do kraja
            // transakcije. Zbog toga eventualni korekcioni link mora
            // biti unutar iste transakcije.
            if (newOnly)
            {
                // UPDLOCK with HOLDLOCK keeps the key range locked until commit, so two saves for
                // the same object and type wait on each other rather than take the same number,
                // e.g. max 41 gives 42 and no rows gives 1.
                await using var numberCmd = new SqlCommand(
                    """
                    SELECT ISNULL(MAX(BRDOK),0)+1 FROM RobaDokument WITH(UPDLOCK,HOLDLOCK) WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td
                    """,
                    conn, transaction);
                AddKey(numberCmd, d);
                // Overwriting BrDok here makes every later AddKey in this transaction use the new
                // number.
                d.BrDok = Convert.ToInt32(await numberCmd.ExecuteScalarAsync());
            }
            else
            {
                // Ne čitaj FiskalnaPorukaId prvo: ta kolona postoji tek nakon migracija,
                // a samo stanje korekcije treba biti autoritetno.
                await FiscalCorrection.AssertNotManagedAsync(
                    conn, transaction,
                    FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj,
                                                 d.TipDok, d.BrDok));
            }

            {
                // The scalar is null when no row exists yet, so edit rights are demanded only for
                // a document already in the table. It is 1 when KNJIZENO is non-zero or FISKRACUN
                // is positive.
                await using var stateCmd = new SqlCommand(
                    """
                    SELECT CASE WHEN ISNULL(KNJIZENO,0)<>0 OR ISNULL(FISKRACUN,0)>0 THEN 1 ELSE 0 END FROM RobaDokument WITH (UPDLOCK,HOLDLOCK)
                    WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd
                    """,
                    conn, transaction);
                AddKey(stateCmd, d);
                var monetaryState = await stateCmd.ExecuteScalarAsync();
                if (monetaryState is not null && monetaryState is not DBNull)
                    await UserAccess.DemandAsync(_cs, d.TipObj, d.SifObj,
                        talriNix.Shared.Security.RightAction.Edit);
                if (monetaryState is not null && monetaryState is not DBNull &&
                    Convert.ToInt32(monetaryState) != 0)
                {
                    throw new InvalidOperationException(
                        "Knjižen ili fiskaliziran dokument se ne može mijenjati. Koristite Fiskalni storno i ispravka.");
                }
            }

            // 3.4.11: zadnji podaci o zaglavlju prije brisanja, zapisani u
            // audit trag na uspjehu.
            {
                // The old date is checked against the period lock as well as the new one, so a
                // document cannot be moved out of a locked period either.
                await using var zadnji = new SqlCommand(
                    """
                    SELECT TOP 1 ISNULL(TIPKOM,''),ISNULL(KOMITID,0),ISNULL(UPLATA,1),ISNULL(PLACENO,0),ISNULL(PDV,0),DATUM
                    FROM dbo.RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd
                    """, conn, transaction);
                AddKey(zadnji, d);
                // The enclosing block disposes this reader before the delete commands reuse the
                // same connection.
                await using var zr = await zadnji.ExecuteReaderAsync();
                if (await zr.ReadAsync())
                {
                    var staroKom = zr.GetString(0).Trim();
                    var staroKomId = Convert.ToInt32(zr.GetValue(1));
                    // The ISNULL default of 1 matches the header insert, which stores a negative
                    // payment id as 1, so such a value does not show up as a change.
                    var staroUid = Convert.ToInt32(zr.GetValue(2));
                    var staroPlaceno = Convert.ToInt32(zr.GetValue(3)) != 0;
                    var staroPdv = Convert.ToInt32(zr.GetValue(4)) != 0;
                    if (!zr.IsDBNull(5))
                        await new PeriodLockRepository(_cs).ProvjeriDozvoluAsync(zr.GetDateTime(5), "snimanje dokumenta");
                    var promjene = new List<string>();
                    if (staroKom != d.TipKom || staroKomId != d.KomitId)
                        promjene.Add($"komitent {staroKom}/{staroKomId} → {d.TipKom}/{d.KomitId}");
                    if (staroUid != d.UplataId)
                        promjene.Add($"način plaćanja UID {staroUid} → {d.UplataId}");
                    if (staroPlaceno != d.Placeno)
                        promjene.Add($"plaćeno {(staroPlaceno ? "DA" : "NE")} → {(d.Placeno ? "DA" : "NE")}");
                    if (staroPdv != d.Pdv)
                        promjene.Add($"PDV {(staroPdv ? "DA" : "NE")} → {(d.Pdv ? "DA" : "NE")}");
                    if (promjene.Count > 0)
                        auditMessage = $"{auditMessage}; promjene: {string.Join(", ", promjene)}";
                }
            }

            // All three tables are cleared for the key so that reinsertion starts from nothing;
            // for a freshly numbered document these normally match no rows.
            string[] sqlDelete =
            {
                "DELETE FROM RobaKarticaPredracuna WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",
                "DELETE FROM RobaKartica WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd",
                "DELETE FROM RobaDokument WHERE TIPOBJ=@to AND SIFOBJ=@so AND TIPDOK=@td AND BRDOK=@bd"
            };
            foreach (var s in sqlDelete)
            {
                await using var cmd = new SqlCommand(s, conn, transaction);
                AddKey(cmd, d);
                await cmd.ExecuteNonQueryAsync();
            }

            {
                await using var cmdHead = new SqlCommand(
                    """
                    INSERT INTO RobaDokument
                    (TIPOBJ,SIFOBJ,TIPDOK,BRDOK,DATUM,TIPKOM,KOMITID,VOZILOID,BRDOP,BRFAK,FAKDAT,DOPDAT,BROJNIV,KNJIZENO,OPIS,PLACENO,ROKPL,NAPOMENA,PDV,FISKRACUN,SIFRABAT,LASTEDIT,SYNC,UPLATA)
                    VALUES(@to,@so,@td,@bd,@datum,@tk,@kom,@voz,@brdop,@brfak,@fakdat,@dopdat,-1,0,@opis,@plac,@rok,@nap,@pdv,@fisk,@rabat,0,0,@uplata)
                    """, conn, transaction);

                AddKey(cmdHead, d);
                cmdHead.Parameters.AddWithValue("@datum", d.Datum);
                cmdHead.Parameters.AddWithValue("@tk", d.TipKom);
                cmdHead.Parameters.AddWithValue("@kom", d.KomitId);
                cmdHead.Parameters.AddWithValue("@voz", d.VoziloId);
                // Null optional strings become DBNull, since AddWithValue cannot send a C# null.
                cmdHead.Parameters.AddWithValue("@brdop", (object?)d.BrDop ?? DBNull.Value);
                cmdHead.Parameters.AddWithValue("@brfak", (object?)d.BrFak ?? DBNull.Value);
                cmdHead.Parameters.AddWithValue("@fakdat", d.FakDat);
                cmdHead.Parameters.AddWithValue("@dopdat", d.DopDat);
                cmdHead.Parameters.AddWithValue("@opis", (object?)d.Opis ?? DBNull.Value);
                cmdHead.Parameters.AddWithValue("@plac", d.Placeno ? 1 : 0);
                cmdHead.Parameters.AddWithValue("@rok", d.RokPl);
                cmdHead.Parameters.AddWithValue("@nap", (object?)d.Napomena ?? DBNull.Value);
                cmdHead.Parameters.AddWithValue("@pdv", d.Pdv ? 1 : 0);
                cmdHead.Parameters.AddWithValue("@fisk", d.FiskRacun);
                cmdHead.Parameters.AddWithValue("@rabat", d.SifRabat);
                // A negative payment id is stored as 1, e.g. -1 becomes 1 while 3 stays 3.
                cmdHead.Parameters.AddWithValue("@uplata", d.UplataId < 0 ? 1 : d.UplataId);

                await cmdHead.ExecuteNonQueryAsync();
            }

            // Item numbers are reassigned from 1 in list order on each save, whatever numbers the
            // rows had before.
            int rbr = 0;
            foreach (var s in d.Stavke)
            {
                await using var cmdIt = new SqlCommand(
                    """
                    INSERT INTO RobaKarticaPredracuna(TIPOBJ,SIFOBJ,TIPDOK,BRDOK,RBR,SIFROB,KOLICINA,FC,NC,CIJENA,DUZCIJENA,MULT,RABAT)
                    VALUES(@to,@so,@td,@bd,@rbr,@sif,@kol,@fc,@nc,@cij,@duz,@mult,@rabat)
                    """, conn, transaction);

                AddKey(cmdIt, d);
                cmdIt.Parameters.AddWithValue("@rbr", ++rbr);
                cmdIt.Parameters.AddWithValue("@sif", s.SifRob);
                cmdIt.Parameters.AddWithValue("@kol", s.Kolicina);
                cmdIt.Parameters.AddWithValue("@fc", s.Fc);
                cmdIt.Parameters.AddWithValue("@nc", s.Nc);
                cmdIt.Parameters.AddWithValue("@cij", s.Cijena);
                cmdIt.Parameters.AddWithValue("@duz", s.DuzCijena);
                cmdIt.Parameters.AddWithValue("@mult", mult);
                cmdIt.Parameters.AddWithValue("@rabat", s.Rabat);

                await cmdIt.ExecuteNonQueryAsync();
            }

            // Both saves receive the open transaction, so their writes commit or roll back
            // together with the document.
            await PolovnaVozilaRepository.SaveAsync(conn, transaction, d);
            await SaveUlazniRabatAsync(conn, transaction, d);
            // Korekcioni link se piše istom konekcijom i istom transakcijom kao i
            // dokument. Ako commit ne uspije, izvorni dokument ostaje neizmijenjen
            // i korekcija nije logično povezana s novim ključem.
            if (correction is not null && role is not null)
                await correction.LinkAsync(transaction, role,
                                           FiscalCorrection.DocumentKey("ROB", d.TipObj, d.SifObj,
                    d.TipDok, d.BrDok));

            await transaction.CommitAsync();
            // The success entry is written only after the commit has gone through.
            await audit.UpisiSigurnoAsync(d, auditId, "SNIMI", "USPJEH", auditMessage);
        }
        catch (Exception ex)
        {
            // Rolling back releases the numbering locks, and the bare throw passes the original
            // exception on to the caller after the failure entry is written.
            await transaction.RollbackAsync();
            await audit.UpisiSigurnoAsync(d, auditId, "SNIMI", "GREŠKA", null, ex.Message);
            throw;
        }
    }
}
