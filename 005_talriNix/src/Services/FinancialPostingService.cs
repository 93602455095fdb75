/*
 * Posts a saved financial or cash document from BlagajnaDokument and its BlagajnaKartica lines
 * into the general ledger (an OpisNaloga header plus GlavnaKnjiga entries) and into the KUF/KIF
 * VAT books, and reverses such a posting. PreviewAsync and PostAsync share one path:
 * LoadSourceAsync reads the document, LoadAutomaticAccountsAsync reads the configured default
 * accounts, and BuildJournalEntriesAsync turns the lines into balanced debit and credit entries
 * according to the document type. PostAsync then takes the next journal number, writes the header,
 * the entries and the VAT rows, and marks the source as posted, all inside one serializable
 * transaction. UnpostAsync removes the VAT rows, entries and header in that order and clears the
 * posted flag. Every method reaches the company database selected in AppSession.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using talriNix.Data;
using talriNix.Models;
using talriNix.Shared.Security;
using talriNix.Shared.Fiscal;
using talriNix.Shared.Inventory;

namespace talriNix.Services
{
    /// <summary>
    /// Holds no instance fields. Each public method opens its own connection, so one instance can
    /// serve any number of calls.
    /// </summary>
    public sealed class FinancialPostingService
    {
        /// <summary>
        /// Keys into the sifra column of PodesenjaAutomatskogKnjizenja as loaded by
        /// LoadAutomaticAccountsAsync. Account turns each key into a ledger account and fails with
        /// a readable message when the setting is missing, blank or "0".
        /// </summary>
        private const int PRETPOREZ = 2;
        private const int OBAVEZE_PREMA_DOBAVLJACU = 4;
        private const int BLAGAJNA = 8;
        private const int PRIHODI_NA_VELIKO = 10;
        private const int OBAVEZE_ZA_PDV_VP = 12;
        private const int KUPCI = 15;
        private const int INO_KUPCI = 43;
        private const int INO_DOBAVLJACI = 44;
        private const int REALIZOVANI_PDV = 17;
        private const int TROSKOVI = 18;
        private const int PRIMLJENI_AVANSI = 30;
        private const int PDV_PO_PRIMLJENIM_AVANSIMA = 31;
        private const int PRIHODI_USLUGE = 33;

        /// <summary>
        /// Throws before any SQL runs when no company database is selected. The connection comes
        /// back unopened, so every caller runs OpenAsync on it.
        /// </summary>
        private SqlConnection OpenCompanyConnection()
        {
            if (AppSession.Firma == null)
                throw new InvalidOperationException("Nije odabrana poslovna baza.");
            return DbConnectionFactory.Create(AppSession.Config, AppSession.Firma.Baza);
        }

        /// <summary>
        /// Runs the same load and entry-building path as PostAsync, but with no transaction, no row
        /// locks, no ModuleAccess check and no posted-state or balance check. It can therefore show
        /// entries for a document that is already posted or unbalanced. Because tx is null, the
        /// compensation balance reads in BuildJournalEntriesAsync are skipped.
        /// </summary>
        public async Task<PostingPreview> PreviewAsync(string objectType, int objectId, int typeId, int number)
        {
            await new FinancialDocumentService(null, null).EnsureFiscalSchemaAsync();
            using var cn = OpenCompanyConnection();
            await cn.OpenAsync();
            // lockRow is false, so the header is read without update locks.
            var (h, lines) = await LoadSourceAsync(cn, null, objectType, objectId, typeId, number, false);
            var accounts = await LoadAutomaticAccountsAsync(cn, null);
            var entries = await BuildJournalEntriesAsync(cn, null, h, lines, accounts);
            return new PostingPreview
            {
                JournalNumber = h.JournalNumber,
                JournalType = GetJournalType(h),
                JournalDescription = GetJournalDescription(h),
                VatBook = h.TypeId == 102 && await CompanyInventorySettings.ReadVatPayerAsync(cn, null) == false
                    ? "" : GetVatBookName(h.TypeId),
                Entries = entries
            };
        }

        /// <summary>
        /// Returns the new journal number. All reads and writes share one serializable transaction,
        /// so any exception rolls back the header, entries, VAT rows and the posted flag together.
        /// </summary>
        public async Task<int> PostAsync(string objectType, int objectId, int typeId, int number)
        {
            // The edit right is checked before any schema or database work.
            await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.Edit);
            await new FinancialDocumentService(null, null).EnsureFiscalSchemaAsync();
            using var cn = OpenCompanyConnection();
            await cn.OpenAsync();
            // Serializable isolation together with the UPDLOCK/HOLDLOCK hints used below keeps the
            // source row, the journal numbering range and the VAT row numbering locked until
            // commit or rollback.
            using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                // lockRow is true, so a second PostAsync or UnpostAsync on the same document waits
                // here until this transaction ends, and then sees the updated KNJIZENO.
                var (h, lines) = await LoadSourceAsync(cn, tx, objectType, objectId, typeId, number, true);
                // The message reports the journal the document was already posted to.
                if (h.Posted) throw new InvalidOperationException($"Dokument je već knjižen. Nalog: {h.JournalNumber}.");
                await FiscalCorrection.AssertCanPostAsync(cn, tx,
                    FiscalCorrection.DocumentKey("FIN", objectType, objectId, typeId, number));
                // Runs for every document type, not only compensations, with true as the last
                // argument. BuildJournalEntriesAsync calls it again with false for type 112.
                CompensationRules.Validate(h, lines, true);
                // A type 102 document needs a recorded VAT payer status; a null status stops the
                // posting. A company that is not a VAT payer may not post one marked with VAT.
                if (h.TypeId == 102)
                {
                    CreditNoteRules.Validate(h, lines, true);
                    bool? creditVatPayer = await CompanyInventorySettings.ReadVatPayerAsync(cn, tx);
                    if (!creditVatPayer.HasValue)
                        throw new InvalidOperationException("Postavite PDV status izdavaoca u Podesenjima firme.");
                    if (!creditVatPayer.Value && h.Pdv)
                        throw new InvalidOperationException("Firma nije PDV obveznik; KO ne može sadržavati PDV.");
                }

                var accounts = await LoadAutomaticAccountsAsync(cn, tx);
                var entries = await BuildJournalEntriesAsync(cn, tx, h, lines, accounts);
                // An empty list can arise when every amount rounds to zero, because the local A
                // helper drops such entries.
                if (entries.Count == 0) throw new InvalidOperationException("Nema stavki za knjiženje.");
                decimal duguje = entries.Sum(x => x.Duguje), potrazuje = entries.Sum(x => x.Potrazuje);
                if (duguje != potrazuje) throw new InvalidOperationException($"Nalog nije izbalansiran. Duguje {duguje:N2}, potražuje {potrazuje:N2}.");

                // The number is taken only after every validation has passed, so a failed posting
                // does not hold a number beyond its own rollback.
                int brNal = await NextJournalNumberAsync(cn, tx);
                // The header goes in first, then the entries under the same BRNAL, then the VAT
                // rows, which are not tied to BRNAL.
                await InsertJournalHeaderAsync(cn, tx, brNal, h);
                await InsertJournalEntriesAsync(cn, tx, brNal, entries);
                await WriteVatBookAsync(cn, tx, h, lines, brNal);

                // The KNJIZENO=0 condition makes the flag change conditional. If another session
                // posted the document in between, zero rows match and the whole transaction is
                // rolled back.
                using var cmd = new SqlCommand(@"
UPDATE BlagajnaDokument
SET KNJIZENO=1, BRNAL=@brnal
WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n AND ISNULL(KNJIZENO,0)=0;", cn, tx);
                cmd.Parameters.AddWithValue("@brnal", brNal);
                cmd.Parameters.AddWithValue("@o", objectType); cmd.Parameters.AddWithValue("@id", objectId);
                cmd.Parameters.AddWithValue("@t", typeId); cmd.Parameters.AddWithValue("@n", number);
                // Exactly one row must change. Any other count aborts, and the journal just
                // written is discarded.
                if (await cmd.ExecuteNonQueryAsync() != 1)
                    throw new InvalidOperationException("Dokument nije označen kao knjižen. Moguće je da ga je drugi korisnik već knjižio.");

                await tx.CommitAsync();
                return brNal;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Needs the delete right. Returns the number of the journal that was removed. Unlike
        /// posting, it does not call EnsureFiscalSchemaAsync.
        /// </summary>
        public async Task<int> UnpostAsync(string objectType, int objectId, int typeId, int number)
        {
            await ModuleAccess.FinancialAsync(objectType, objectId, RightAction.Delete);
            using var cn = OpenCompanyConnection();
            await cn.OpenAsync();
            using var tx = (SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            try
            {
                var (h, lines) = await LoadSourceAsync(cn, tx, objectType, objectId, typeId, number, true);
                // The document must be flagged as posted and carry a positive journal number.
                // Otherwise nothing is deleted.
                if (!h.Posted || !h.JournalNumber.HasValue || h.JournalNumber.Value <= 0) throw new InvalidOperationException("Dokument nije knjižen.");
                // The same fiscal-correction check as posting, so a document that may not be
                // posted may not be unposted either.
                await FiscalCorrection.AssertCanPostAsync(cn, tx,
                    FiscalCorrection.DocumentKey("FIN", objectType, objectId, typeId, number));
                int brNal = h.JournalNumber.Value;

                // Remove posted tax-book rows first so the GL voucher and VAT books stay consistent.
                await DeleteVatBookRowsForSourceAsync(cn, tx, h);

                // Removes every ledger entry of the journal, whatever their count, then the header
                // below.
                using (var gk = new SqlCommand("DELETE FROM GlavnaKnjiga WHERE BRNAL=@n", cn, tx))
                { gk.Parameters.AddWithValue("@n", brNal); await gk.ExecuteNonQueryAsync(); }
                using (var gk = new SqlCommand("DELETE FROM OpisNaloga WHERE BRNAL=@n", cn, tx))
                { gk.Parameters.AddWithValue("@n", brNal); await gk.ExecuteNonQueryAsync(); }
                // Matching on BRNAL as well ensures the flag is cleared only on the document that
                // owns this journal. The update must hit exactly one row, or everything deleted
                // above is rolled back.
                using (var gk = new SqlCommand(@"
UPDATE BlagajnaDokument
SET KNJIZENO=0, BRNAL=NULL
WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n AND BRNAL=@brnal;", cn, tx))
                {
                    gk.Parameters.AddWithValue("@o", objectType); gk.Parameters.AddWithValue("@id", objectId);
                    gk.Parameters.AddWithValue("@t", typeId); gk.Parameters.AddWithValue("@n", number);
                    gk.Parameters.AddWithValue("@brnal", brNal);
                    if (await gk.ExecuteNonQueryAsync() != 1)
                        throw new InvalidOperationException("Izvorni dokument nije vraćen u status neknjiženog dokumenta.");
                }

                await tx.CommitAsync();
                return brNal;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Removes KUF/KIF rows that were generated from the same source document.
        /// Matches TIP + partner + date + VAT invoice type + VAT document number.
        /// </summary>
        private async Task DeleteVatBookRowsForSourceAsync(SqlConnection cn, SqlTransaction tx, FinancialDocumentHeader h)
        {
            // This mapping must stay equal to the switch in WriteVatBookAsync. Types without a VAT
            // book (1, 51, 112 and any other) return without deleting.
            string tip = h.TypeId switch
            {
                41 or 49 => "U", 21 or 22 => "U", 104 or 3 or 71 or 72 or 102 => "I", _ => null
            };
            if (tip == null) return;
            // The invoice type is resolved exactly as WriteVatBookAsync resolves it, so the delete
            // key matches the key the rows were written with.
            string tipFak = !string.IsNullOrWhiteSpace(h.VatInvoiceType)
                ? h.VatInvoiceType.Trim().ToUpperInvariant()
                : await ResolveVatInvoiceTypeAsync(cn, tx, tip, h.TypeId);
            // Uses the same number VatDocumentNumber gave when writing, including the "KO-" and
            // "ST-" prefixes.
            string brFak = VatDocumentNumber(h);
            // One source can have several rows under this key, one per deduction-percentage group
            // written by WriteVatBookAsync. The delete removes all of them.
            using var cmd = new SqlCommand(@"
DELETE FROM KufKifKartica
WHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio
  AND TIPFAK=@tf AND BRFAK=@bf AND TIPKOM=@tk AND SIFKOM=@sk
  AND CONVERT(date,DATFAK)=CONVERT(date,@df);", cn, tx);
            cmd.Parameters.AddWithValue("@tip", tip);
            cmd.Parameters.AddWithValue("@o", "C");
            cmd.Parameters.AddWithValue("@s", 0);
            // The period is the month of the posting date, as in WriteVatBookAsync. Changing the
            // posting date after posting would make the key miss.
            cmd.Parameters.AddWithValue("@dio", h.Date.Month);
            cmd.Parameters.AddWithValue("@tf", tipFak);
            cmd.Parameters.AddWithValue("@bf", brFak);
            cmd.Parameters.AddWithValue("@tk", h.PartnerType);
            cmd.Parameters.AddWithValue("@sk", h.PartnerId);
            // DATFAK is compared as a date only, so a time part stored on either side does not
            // affect the match.
            cmd.Parameters.AddWithValue("@df", h.DocumentDate.Date);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads a journal back from the ledger without a transaction. It throws when no OpisNaloga
        /// header exists, and returns entries ordered by rbr. VatBook and DocumentDate are not
        /// filled here.
        /// </summary>
        public async Task<PostingPreview> LoadJournalAsync(int journalNumber)
        {
            using var cn = OpenCompanyConnection();
            await cn.OpenAsync();
            string type = "", desc = "";
            using (var h = new SqlCommand("SELECT TIPNAL,OPIS FROM OpisNaloga WHERE BRNAL=@n", cn))
            {
                h.Parameters.AddWithValue("@n", journalNumber);
                using var rd = await h.ExecuteReaderAsync();
                if (!await rd.ReadAsync()) throw new InvalidOperationException("Nalog nije pronađen u Glavnoj knjizi.");
                // TIPNAL is trimmed, while OPIS keeps its stored spacing.
                type = rd["TIPNAL"]?.ToString()?.Trim() ?? ""; desc = rd["OPIS"]?.ToString() ?? "";
            }
            var entries = new System.Collections.Generic.List<PostingEntry>();
            using (var h = new SqlCommand("SELECT rbr,datnal,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta FROM GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", cn))
            {
                h.Parameters.AddWithValue("@n", journalNumber);
                using var rd = await h.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                    entries.Add(new PostingEntry { Rbr = Convert.ToInt32(rd["rbr"]), Datum = Convert.ToDateTime(rd["datnal"]), Konto = rd["konto"]?.ToString()?.Trim() ?? "", TipAnalitike = rd["TipAnalitike"]?.ToString()?.Trim() ?? "-", Analitika = Convert.ToInt32(rd["analitika"]), Duguje = Convert.ToDecimal(rd["duguje"]), Potrazuje = Convert.ToDecimal(rd["potrazuje"]), BrojDok = rd["brojdok"]?.ToString() ?? "", Opis = rd["opis"]?.ToString() ?? "", Valuta = Convert.ToDateTime(rd["valuta"]) });
            }
            return new PostingPreview { JournalNumber = journalNumber, JournalType = type, JournalDescription = desc, Entries = entries };
        }

        /// <summary>
        /// Returns the header and its lines, or throws if either is missing. The ISNULL defaults in
        /// the query give DATDOK and DATPRIJEMA the value of DATUM, and give DATUMPOZ the value of
        /// DATDOK, or DATUM when both are null.
        /// </summary>
        private async Task<(FinancialDocumentHeader header, System.Collections.Generic.List<FinancialDocumentLine> lines)> LoadSourceAsync(
            SqlConnection cn, SqlTransaction tx, string objectType, int objectId, int typeId, int number, bool lockRow)
        {
            // With lockRow set, the table hint keeps an update lock on the read row until the
            // caller's transaction ends.
            string lockHint = lockRow ? " WITH (UPDLOCK,HOLDLOCK)" : "";
            FinancialDocumentHeader h = null;
            // TOP 1 picks a single header even if the key were to match more rows.
            using (var cmd = new SqlCommand("SELECT TOP 1 TIPBLAG,BLAGID,TIPDOK,BRDOK,TIPKOM,KOMITID,DATUM,ISNULL(DATDOK,DATUM) DATDOK,ISNULL(DATPRIJEMA,DATUM) DATPRIJEMA,ISNULL(ROKPL,0) ROKPL,OPIS,POZIV,ISNULL(DATUMPOZ,ISNULL(DATDOK,DATUM)) DATUMPOZ,NAPOMENA,ISNULL(PDV,0) PDV,ISNULL(PLACANJE,0) PLACANJE,ISNULL(KNJIZENO,0) KNJIZENO,BRNAL FROM BlagajnaDokument" + lockHint + " WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
            {
                cmd.Parameters.AddWithValue("@o", objectType); cmd.Parameters.AddWithValue("@id", objectId); cmd.Parameters.AddWithValue("@t", typeId); cmd.Parameters.AddWithValue("@n", number);
                using var rd = await cmd.ExecuteReaderAsync();
                if (await rd.ReadAsync()) h = MapHeader(rd);
            }
            // Reached when the document has not been saved yet; the lines are not read.
            if (h == null) throw new InvalidOperationException("Dokument prvo morate snimiti.");
            // Must run before the next query, which reads the talriNix_FinDokMeta table.
            await TalriNixExtensionSchemaService.EnsureForCurrentCompanyAsync();
            // A missing meta row and a null TIPFAK both give an empty VatInvoiceType. An empty
            // value makes WriteVatBookAsync and DeleteVatBookRowsForSourceAsync fall back to
            // ResolveVatInvoiceTypeAsync.
            using (var cmd = new SqlCommand(@"SELECT ISNULL(TIPFAK,'') FROM dbo.talriNix_FinDokMeta WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n", cn, tx))
            {
                cmd.Parameters.AddWithValue("@o", objectType);
                cmd.Parameters.AddWithValue("@id", objectId);
                cmd.Parameters.AddWithValue("@t", typeId);
                cmd.Parameters.AddWithValue("@n", number);
                h.VatInvoiceType = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim() ?? "";
            }
            var lines = new System.Collections.Generic.List<FinancialDocumentLine>();
            // Lines come in RBR order, which fixes the order of the journal entries built from
            // them. Null numeric columns read as 0 and null text columns as empty.
            using (var cmd = new SqlCommand("SELECT RBR,OPIS,IZNOS,ISNULL(RATA,0) RATA,ISNULL(ODBIT,0) ODBIT,ISNULL(KONTO,'') KONTO,ISNULL(KontoNeo,'') KontoNeo,ISNULL(neop,0) neop,ISNULL(TIPKOM,'') TIPKOM,ISNULL(SIFKOM,0) SIFKOM FROM BlagajnaKartica WHERE TIPBLAG=@o AND BLAGID=@id AND TIPDOK=@t AND BRDOK=@n ORDER BY RBR", cn, tx))
            {
                cmd.Parameters.AddWithValue("@o", objectType); cmd.Parameters.AddWithValue("@id", objectId); cmd.Parameters.AddWithValue("@t", typeId); cmd.Parameters.AddWithValue("@n", number);
                using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync()) lines.Add(new FinancialDocumentLine { Rbr = Convert.ToInt32(rd["RBR"]), Opis = rd["OPIS"]?.ToString() ?? "", Iznos = Convert.ToDouble(rd["IZNOS"]), Rata = Convert.ToInt32(rd["RATA"]), Odbit = Convert.ToDouble(rd["ODBIT"]), Konto = rd["KONTO"]?.ToString()?.Trim() ?? "", KontoNeo = rd["KontoNeo"]?.ToString()?.Trim() ?? "", Neop = Convert.ToDouble(rd["neop"]), TipKom = rd["TIPKOM"]?.ToString()?.Trim() ?? "", SifKom = Convert.ToInt32(rd["SIFKOM"]) });
            }
            // From here on, BuildJournalEntriesAsync and WriteVatBookAsync always get at least one
            // line.
            if (lines.Count == 0) throw new InvalidOperationException("Dokument nema stavki.");
            return (h, lines);
        }

        /// <summary>
        /// A null TIPBLAG becomes "F" and a null TIPKOM becomes "K". A null BRNAL gives a null
        /// JournalNumber, which UnpostAsync treats as not posted.
        /// </summary>
        private static FinancialDocumentHeader MapHeader(SqlDataReader rd) => new()
        {
            ObjectType = rd["TIPBLAG"]?.ToString()?.Trim() ?? "F", ObjectId = Convert.ToInt32(rd["BLAGID"]), TypeId = Convert.ToInt32(rd["TIPDOK"]), Number = Convert.ToInt32(rd["BRDOK"]), PartnerType = rd["TIPKOM"]?.ToString()?.Trim() ?? "K", PartnerId = Convert.ToInt32(rd["KOMITID"]), Date = Convert.ToDateTime(rd["DATUM"]), DocumentDate = Convert.ToDateTime(rd["DATDOK"]), ReceiptDate = Convert.ToDateTime(rd["DATPRIJEMA"]), PaymentTermDays = Convert.ToInt32(rd["ROKPL"]), Description = rd["OPIS"]?.ToString() ?? "", Reference = rd["POZIV"]?.ToString() ?? "", ReferenceDate = Convert.ToDateTime(rd["DATUMPOZ"]), Note = rd["NAPOMENA"]?.ToString() ?? "", Pdv = Convert.ToInt32(rd["PDV"]) != 0, PaymentId = Convert.ToInt32(rd["PLACANJE"]), Posted = Convert.ToInt32(rd["KNJIZENO"]) != 0,
            JournalNumber = rd["BRNAL"] == DBNull.Value ? null : Convert.ToInt32(rd["BRNAL"])
        };

        /// <summary>
        /// If two rows share a sifra, the one read last wins. Blank accounts are stored as "" and
        /// rejected later by Account.
        /// </summary>
        private async Task<System.Collections.Generic.Dictionary<int, string>> LoadAutomaticAccountsAsync(SqlConnection cn, SqlTransaction tx)
        {
            var map = new System.Collections.Generic.Dictionary<int, string>();
            using var cmd = new SqlCommand("SELECT sifra,konto FROM PodesenjaAutomatskogKnjizenja", cn, tx);
            using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync()) map[Convert.ToInt32(rd["sifra"])] = rd["konto"]?.ToString()?.Trim() ?? "";
            return map;
        }

        /// <summary>
        /// Throws unless the key exists with a value that is neither blank nor "0". The message
        /// names the setting so the user can fill it in.
        /// </summary>
        private static string Account(System.Collections.Generic.Dictionary<int,string> map, int id, string description)
        {
            if (!map.TryGetValue(id, out string acc) || string.IsNullOrWhiteSpace(acc) || acc=="0")
                throw new InvalidOperationException($"Nije podešeno konto za automatsko knjiženje: {description} (šifra {id}). Otvorite Podešenja automatike.");
            return acc.Trim();
        }

        /// <summary>
        /// Returns blanks and location -1 when the partner is missing. The left join also gives -1
        /// when the partner has no municipality row. A location of 3 makes the builders use the
        /// INO_KUPCI or INO_DOBAVLJACI settings instead of KUPCI or OBAVEZE_PREMA_DOBAVLJACU.
        /// </summary>
        private async Task<(string konto, string protuKonto, string naziv, int mjestoId)> LoadPartnerAsync(SqlConnection cn, SqlTransaction tx, string tip, int sifra)
        {
            using var cmd = new SqlCommand(@"SELECT TOP 1 ISNULL(K.KONTO,'') KONTO,ISNULL(K.PROTUKONTO,'') PROTUKONTO,ISNULL(K.NAZ1,'') NAZ1,ISNULL(CONVERT(int,O.LOKACIJA),-1) LOKACIJA FROM Komitenti K LEFT JOIN Opstine O ON O.SIFRA=K.SIFOPST WHERE K.TIP=@t AND K.SIFRA=@s", cn, tx);
            cmd.Parameters.AddWithValue("@t", tip); cmd.Parameters.AddWithValue("@s", sifra);
            using var rd = await cmd.ExecuteReaderAsync();
            if (!await rd.ReadAsync()) return ("", "", "", -1);
            return (rd["KONTO"]?.ToString()?.Trim() ?? "", rd["PROTUKONTO"]?.ToString()?.Trim() ?? "", rd["NAZ1"]?.ToString() ?? "", Convert.ToInt32(rd["LOKACIJA"]));
        }

        /// <summary>
        /// Chooses one branch by object and document type, collects entries through the local
        /// helper A, and ends each branch with the balancing partner or cash entry. Types with no
        /// branch throw at the end.
        /// </summary>
        private async Task<System.Collections.Generic.List<PostingEntry>> BuildJournalEntriesAsync(SqlConnection cn, SqlTransaction tx, FinancialDocumentHeader h, System.Collections.Generic.List<FinancialDocumentLine> lines, System.Collections.Generic.Dictionary<int,string> accounts)
        {
            var result = new System.Collections.Generic.List<PostingEntry>();
            var partner = await LoadPartnerAsync(cn, tx, h.PartnerType, h.PartnerId);
            decimal total = 0;
            // Storno types 3, 22 and 72, and type 102, flip line amounts negative in the outgoing
            // and advance branches. The cash and type 41/49 branches do not use sign.
            int rbr = 1; int sign = h.TypeId is 3 or 22 or 72 or 102 ? -1 : 1;
            // With no reference, the number is built from the document key; object "F", id 1, type
            // 104, number 7 gives "F1/104-7".
            string brojDok = string.IsNullOrWhiteSpace(h.Reference) ? FormDocumentNumber(h) : h.Reference.Trim();

            // Rounds both sides to two decimals and drops the entry when both are below 0.005. A
            // zero VAT amount therefore produces no row, and rbr advances only for entries that
            // are kept.
            void A(string konto, string tip, int anal, decimal duguje, decimal potrazuje, string opis)
            {
                duguje = Math.Round(duguje, 2); potrazuje = Math.Round(potrazuje, 2);
                if (Math.Abs(duguje) < 0.005m && Math.Abs(potrazuje) < 0.005m) return;
                result.Add(new PostingEntry { Rbr = rbr++, Konto = konto.Trim(), TipAnalitike = string.IsNullOrWhiteSpace(tip) ? "-" : tip.Trim(), Analitika = anal, Duguje = duguje, Potrazuje = potrazuje, BrojDok = brojDok, Opis = Trim40(opis), Datum = h.Date, DocumentDate = h.DocumentDate, Valuta = h.ReferenceDate });
            }

            // Sums debit minus credit for one account on this partner's analytics, up to the end
            // of the posting date, since datnal is below the next day. The locking hints stop
            // another transaction adding rows to that range until this one ends.
            async Task<decimal> OpenBalance(string konto)
            {
                using var cmd = new SqlCommand(@"SELECT ISNULL(SUM(ISNULL(duguje,0)-ISNULL(potrazuje,0)),0) FROM GlavnaKnjiga WITH (UPDLOCK,HOLDLOCK) WHERE konto=@k AND TipAnalitike=@t AND analitika=@a AND datnal < DATEADD(day,1,@d)", cn, tx);
                cmd.Parameters.AddWithValue("@k",konto); cmd.Parameters.AddWithValue("@t",h.PartnerType); cmd.Parameters.AddWithValue("@a",h.PartnerId); cmd.Parameters.AddWithValue("@d",h.Date.Date);
                return Convert.ToDecimal(await cmd.ExecuteScalarAsync());
            }

            // Cash postings: type 1 is a cash receipt, type 51 a cash payment.
            if (h.ObjectType == "B" && h.TypeId is 1 or 51)
            {
                foreach (var l in lines)
                {
                    // Each line amount is rounded before it counts toward the cash total, so the
                    // cash entry equals the sum of the partner entries.
                    decimal iznos = Math.Round((decimal)l.Iznos, 2);
                    if (h.TypeId == 1)
                    {
                        // A receipt credits the partner's counter-account with the partner
                        // analytic. When none is set, it credits the services income setting with
                        // no analytic.
                        string contra = !string.IsNullOrWhiteSpace(partner.protuKonto) ? partner.protuKonto : Account(accounts, PRIHODI_USLUGE, "Prihodi od usluga");
                        string aTip = !string.IsNullOrWhiteSpace(partner.protuKonto) ? h.PartnerType : "-";
                        int aId = !string.IsNullOrWhiteSpace(partner.protuKonto) ? h.PartnerId : 0;
                        A(contra, aTip, aId, 0, iznos, l.Opis); total += iznos;
                    }
                    else
                    {
                        // A payment debits the partner's counter-account, or its main account when
                        // the counter-account is blank. It fails when both are blank.
                        string primaryDirection = string.IsNullOrWhiteSpace(partner.protuKonto) ? partner.konto : partner.protuKonto;
                        if (string.IsNullOrWhiteSpace(primaryDirection))
                            throw new InvalidOperationException("Komitentu nije podešeno konto/protukonto za isplatu blagajne.");
                        A(primaryDirection, h.PartnerType, h.PartnerId, iznos, 0, l.Opis); total += iznos;
                    }
                }
                // The cash account carries analytic "B" with the cash register id. Receipt lines
                // of 50 and 30 give two credits and one cash debit of 80; a payment mirrors this.
                string cash = Account(accounts, BLAGAJNA, "Blagajna");
                if (h.TypeId == 1) A(cash, "B", h.ObjectId, total, 0, h.Description); else A(cash, "B", h.ObjectId, 0, total, h.Description);
                return result;
            }

            // Types 41 and 49: each line debits its expense, its non-taxable part and the
            // deductible input VAT, and the supplier is credited once with the sum of gross
            // amounts.
            if (h.TypeId is 41 or 49)
            {
                foreach (var l in lines)
                {
                    decimal gross = Math.Round((decimal)l.Iznos, 2);
                    decimal neop = Math.Round((decimal)l.Neop, 2);
                    // The non-taxable part must lie within 0 and the gross amount, or the line is
                    // rejected.
                    if (neop < 0 || neop > gross) throw new InvalidOperationException($"Stavka {l.Rbr}: neoporezivi dio mora biti između 0 i ukupnog iznosa.");
                    if (l.Odbit < 0 || l.Odbit > 100) throw new InvalidOperationException($"Stavka {l.Rbr}: procenat odbitka PDV-a mora biti 0-100%.");
                    decimal taxable = Math.Round(gross - neop, 2);
                    // VAT is extracted from an amount that already contains it at 17%. A taxable
                    // 117.00 gives VAT 17.00 and a base of 100.00.
                    decimal pdv = h.Pdv ? Math.Round(taxable * 17 / 117m, 2) : 0;
                    decimal baseAmount = Math.Round(taxable - pdv, 2);
                    decimal pct = (decimal)l.Odbit;
                    // Gross 100.00 with VAT and Odbit 50 gives VAT 14.53 and base 85.47.
                    // Deductible is 7.265, rounded half to even to 7.26, non-deductible is 7.27,
                    // and expense is 92.74, so the debits total 100.00.
                    decimal deductible = Math.Round(pdv * pct / 100m, 2);
                    decimal nonDeductible = Math.Round(pdv - deductible, 2);
                    decimal expense = Math.Round(baseAmount + nonDeductible, 2);
                    // The line's own account wins; otherwise the TROSKOVI setting is used.
                    string konto = !string.IsNullOrWhiteSpace(l.Konto) ? l.Konto : Account(accounts, TROSKOVI, "Troškovi");
                    // The analytic type defaults to "F", and a negative partner code is raised to
                    // 0.
                    string aTip = string.IsNullOrWhiteSpace(l.TipKom) ? "F" : l.TipKom.Trim();
                    int aId = Math.Max(0, l.SifKom);
                    A(konto, aTip, aId, expense, 0, l.Opis);
                    // The non-taxable part goes to KontoNeo, or to the expense account when
                    // KontoNeo is blank.
                    if (neop != 0)
                    {
                        string neoKonto = string.IsNullOrWhiteSpace(l.KontoNeo) ? konto : l.KontoNeo.Trim();
                        A(neoKonto, aTip, aId, neop, 0, l.Opis);
                    }
                    // Non-deductible VAT gets no entry of its own because it is already part of
                    // expense.
                    if (deductible != 0) A(Account(accounts,PRETPOREZ,"Pretporez"), "-", 0, deductible, 0, "Odbitni ulazni PDV");
                    total += gross;
                }
                // The partner's counter-account is preferred; otherwise the domestic or foreign
                // supplier setting is chosen by location.
                string supplier = !string.IsNullOrWhiteSpace(partner.protuKonto) ? partner.protuKonto : Account(accounts, partner.mjestoId==3 ? INO_DOBAVLJACI : OBAVEZE_PREMA_DOBAVLJACU, partner.mjestoId==3 ? "Obaveze prema INO dobavljaču" : "Obaveze prema dobavljaču");
                A(supplier, h.PartnerType, h.PartnerId, 0, total, partner.naziv);
                return result;
            }

            // Outgoing types: each line is split into a revenue or advance credit and a VAT
            // credit, and the customer is debited with the total. For storno types the amounts are
            // negative but stay on the same sides.
            if (h.TypeId is 3 or 71 or 72 or 102 or 104)
            {
                foreach (var l in lines)
                {
                    // For type 3, a line of 117.00 becomes -117.00, giving VAT -17.00 and revenue
                    // -100.00.
                    decimal gross = Math.Round((decimal)l.Iznos * sign, 2);
                    decimal pdv = h.Pdv ? Math.Round(gross * 17 / 117m, 2) : 0;
                    decimal bez = Math.Round(gross - pdv, 2);
                    // For type 102, CreditNoteRules.Amounts replaces all three values computed
                    // above.
                    if (h.TypeId == 102)
                    {
                        (gross, bez, pdv) = CreditNoteRules.Amounts(l, h.Pdv);
                    }
                    // Advances (71, 72) credit the PRIMLJENI_AVANSI setting and its VAT setting
                    // instead of revenue.
                    if (h.TypeId is 71 or 72)
                    {
                        A(Account(accounts, PRIMLJENI_AVANSI, "Primljeni avansi"), "-", 0, 0, bez, l.Opis);
                        if (pdv != 0) A(Account(accounts, PDV_PO_PRIMLJENIM_AVANSIMA, "PDV po primljenim avansima"), "-", 0, 0, pdv, "PDV avansa");
                    }
                    else
                    {
                        // Types 102 and 104 may name the revenue account on the line. Otherwise
                        // type 102 uses PRIHODI_NA_VELIKO and the other types use PRIHODI_USLUGE.
                        string konto = h.TypeId is 102 or 104 && !string.IsNullOrWhiteSpace(l.Konto)
                            ? l.Konto
                            : Account(accounts, h.TypeId == 102 ? PRIHODI_NA_VELIKO : PRIHODI_USLUGE,
                                h.TypeId == 102 ? "Prihodi na veliko" : "Prihodi od usluga");
                        A(konto, "-", 0, 0, bez, l.Opis);
                        // Type 102 VAT goes to OBAVEZE_ZA_PDV_VP; the rest goes to
                        // REALIZOVANI_PDV.
                        if (pdv != 0) A(Account(accounts, h.TypeId == 102 ? OBAVEZE_ZA_PDV_VP : REALIZOVANI_PDV, "Obaveze/realizovani PDV"), "-", 0, 0, pdv, "PDV");
                    }
                    total += gross;
                }
                // The partner's main account is preferred; otherwise the domestic or foreign
                // customer setting is chosen by location.
                string customer = !string.IsNullOrWhiteSpace(partner.konto) ? partner.konto : Account(accounts, partner.mjestoId==3 ? INO_KUPCI : KUPCI, partner.mjestoId==3 ? "INO kupci" : "Kupci");
                A(customer, h.PartnerType, h.PartnerId, total, 0, partner.naziv);
                return result;
            }

            // Supplier advances (21) and their storno (22): every line must name the account of
            // the advance given, which is debited with the net amount and the partner analytic.
            if (h.TypeId is 21 or 22)
            {
                foreach (var l in lines)
                {
                    decimal gross = Math.Round((decimal)l.Iznos * sign, 2);
                    decimal pdv = h.Pdv ? Math.Round(gross * 17 / 117m, 2) : 0;
                    decimal bez = Math.Round(gross - pdv, 2);
                    if (string.IsNullOrWhiteSpace(l.Konto)) throw new InvalidOperationException("Za avans dobavljača unesite Konto datog avansa na svakoj stavci.");
                    A(l.Konto, h.PartnerType, h.PartnerId, bez, 0, l.Opis);
                    // The VAT inside the advance is debited to PRETPOREZ in full, with no
                    // deduction percentage.
                    if (pdv != 0) A(Account(accounts, PRETPOREZ,"Pretporez po ulaznom avansu"), "-", 0, pdv, 0, "Pretporez avansa");
                    total += gross;
                }
                string supplier = !string.IsNullOrWhiteSpace(partner.protuKonto) ? partner.protuKonto : Account(accounts, partner.mjestoId==3 ? INO_DOBAVLJACI : OBAVEZE_PREMA_DOBAVLJACU, partner.mjestoId==3 ? "Obaveze prema INO dobavljaču" : "Obaveze prema dobavljaču");
                A(supplier, h.PartnerType, h.PartnerId, 0, total, partner.naziv);
                return result;
            }

            // Compensation (112) nets the partner's receivable against its liability. In this
            // branch a stored "0" also counts as no account.
            if (h.TypeId == 112)
            {
                string customer = !string.IsNullOrWhiteSpace(partner.konto) && partner.konto.Trim() != "0"
                    ? partner.konto.Trim()
                    : Account(accounts, partner.mjestoId == 3 ? INO_KUPCI : KUPCI, partner.mjestoId == 3 ? "INO kupci" : "Kupci");
                string supplier = !string.IsNullOrWhiteSpace(partner.protuKonto) && partner.protuKonto.Trim() != "0"
                    ? partner.protuKonto.Trim()
                    : Account(accounts, partner.mjestoId == 3 ? INO_DOBAVLJACI : OBAVEZE_PREMA_DOBAVLJACU, partner.mjestoId == 3 ? "Obaveze prema INO dobavljaču" : "Obaveze prema dobavljaču");
                CompensationRules.Validate(h, lines, false);
                // Identical accounts would cancel within one account, so the posting is refused.
                if (customer == supplier) throw new InvalidOperationException("Konta potraživanja i obaveza za kompenzaciju moraju biti različita.");
                total = CompensationRules.Total(lines);
                // Runs only inside a posting transaction; PreviewAsync passes no transaction and
                // skips it.
                if (tx != null)
                {
                    // The posting transaction is serializable. These locking balance reads prevent two
                    // concurrent postings from using the same customer claim/liability together.
                    CompensationRules.ValidateBalances(total, await OpenBalance(customer), -await OpenBalance(supplier));
                }
                // Checked after the balance validation, so a zero or negative amount still fails
                // even when no balances were read.
                if (total <= 0) throw new InvalidOperationException("Iznos kompenzacije mora biti veći od nule.");
                // The same total is debited to the supplier account and credited to the customer
                // account, both with the partner analytic.
                A(supplier, h.PartnerType, h.PartnerId, total, 0, "Kompenzacija - zatvaranje obaveze");
                A(customer, h.PartnerType, h.PartnerId, 0, total, "Kompenzacija - zatvaranje potraživanja");
                return result;
            }
            // Reached for any type not handled above, including cash types on an object other than
            // "B".
            throw new InvalidOperationException($"Automatsko knjiženje za TIPDOK={h.TypeId} nije definisano.");
        }

        /// <summary>
        /// An empty OpisNaloga gives 1. The locks keep a concurrent posting from reading the same
        /// maximum until this transaction ends.
        /// </summary>
        private async Task<int> NextJournalNumberAsync(SqlConnection cn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(MAX(BRNAL),0)+1 FROM OpisNaloga WITH (UPDLOCK,HOLDLOCK)", cn, tx);
            object x = await cmd.ExecuteScalarAsync(); return Convert.ToInt32(x);
        }

        /// <summary>
        /// The type and description come from the same helpers PreviewAsync uses, so the stored
        /// header matches the preview. A null Note is stored as NULL.
        /// </summary>
        private async Task InsertJournalHeaderAsync(SqlConnection cn, SqlTransaction tx, int brNal, FinancialDocumentHeader h)
        {
            using var cmd = new SqlCommand("INSERT INTO OpisNaloga(BRNAL,DATUM,OPIS,TIPNAL,NAPOMENA) VALUES(@n,@d,@o,@t,@nap)", cn, tx);
            cmd.Parameters.AddWithValue("@n", brNal); cmd.Parameters.AddWithValue("@d", h.Date); cmd.Parameters.AddWithValue("@o", GetJournalDescription(h)); cmd.Parameters.AddWithValue("@t", GetJournalType(h)); cmd.Parameters.AddWithValue("@nap", (object)h.Note ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Numbers the rows from 1 in list order, which equals the Rbr values the local helper A
        /// assigned. The kurs column gets an empty string.
        /// </summary>
        private async Task InsertJournalEntriesAsync(SqlConnection cn, SqlTransaction tx, int brNal, System.Collections.Generic.List<PostingEntry> entries)
        {
            int rbr = 1;
            foreach (var e in entries)
            {
                using var cmd = new SqlCommand(@"INSERT INTO GlavnaKnjiga(brnal,rbr,datnal,DATDOK,konto,TipAnalitike,analitika,duguje,potrazuje,brojdok,opis,valuta,kurs) VALUES(@bn,@r,@d,@dd,@k,@ta,@a,@dug,@pot,@bd,@o,@v,'')", cn, tx);
                cmd.Parameters.AddWithValue("@bn", brNal); cmd.Parameters.AddWithValue("@r", rbr++); cmd.Parameters.AddWithValue("@d", e.Datum); cmd.Parameters.AddWithValue("@dd", e.DocumentDate); cmd.Parameters.AddWithValue("@k", e.Konto); cmd.Parameters.AddWithValue("@ta", e.TipAnalitike); cmd.Parameters.AddWithValue("@a", e.Analitika); cmd.Parameters.AddWithValue("@dug", e.Duguje); cmd.Parameters.AddWithValue("@pot", e.Potrazuje); cmd.Parameters.AddWithValue("@bd", (object)e.BrojDok ?? DBNull.Value); cmd.Parameters.AddWithValue("@o", (object)Trim40(e.Opis) ?? DBNull.Value); cmd.Parameters.AddWithValue("@v", e.Valuta);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Writes one KUF or KIF row per group of lines after making sure the period document for
        /// the month exists. Types without a book return early, and so does type 102 for a company
        /// recorded as not a VAT payer.
        /// </summary>
        private async Task WriteVatBookAsync(SqlConnection cn, SqlTransaction tx, FinancialDocumentHeader h, System.Collections.Generic.List<FinancialDocumentLine> lines, int brNal)
        {
            if (h.TypeId == 102 && await CompanyInventorySettings.ReadVatPayerAsync(cn, tx) == false) return;

            string tip;
            switch (h.TypeId)
            {
                case 41: case 49: tip = "U"; break;
                case 104: case 3: case 71: case 72: tip = "I"; break;
                case 21: case 22: tip = "U"; break;
                case 102: tip = "I"; break;
                default: return;
            }
            // An invoice type stored in the document's meta row overrides the configured one and
            // is upper-cased.
            string tipFak = !string.IsNullOrWhiteSpace(h.VatInvoiceType)
                ? h.VatInvoiceType.Trim().ToUpperInvariant()
                : await ResolveVatInvoiceTypeAsync(cn, tx, tip, h.TypeId);
            int dio = h.Date.Month;
            // UpdateKifKufDokument runs for the month before any rows are added. The @noviBroj
            // output parameter is declared but not read here.
            using (var doc = new SqlCommand("UpdateKifKufDokument", cn, tx) { CommandType = System.Data.CommandType.StoredProcedure })
            {
                doc.Parameters.AddWithValue("@tipFak", tip); doc.Parameters.AddWithValue("@tipObj", "C"); doc.Parameters.AddWithValue("@sifObj",0); doc.Parameters.AddWithValue("@dio",dio); doc.Parameters.AddWithValue("@opis",$"{(tip=="U"?"KUF":"KIF")} {h.Date:MM/yyyy}"); doc.Parameters.AddWithValue("@kreirajNovi",0); doc.Parameters.Add("@noviBroj",System.Data.SqlDbType.Int).Direction=System.Data.ParameterDirection.Output; await doc.ExecuteNonQueryAsync();
            }
            // The next row number is taken within book, object and month under locks, then
            // increased by one for each group written below.
            int rbr; using (var cmd = new SqlCommand("SELECT ISNULL(MAX(RBR),0)+1 FROM KufKifKartica WITH (UPDLOCK,HOLDLOCK) WHERE TIP=@tip AND TIPOBJ=@o AND SIFOBJ=@s AND DIO=@dio", cn,tx)){cmd.Parameters.AddWithValue("@tip",tip);cmd.Parameters.AddWithValue("@o","C");cmd.Parameters.AddWithValue("@s",0);cmd.Parameters.AddWithValue("@dio",dio);rbr=Convert.ToInt32(await cmd.ExecuteScalarAsync());}
            // KUF lines are grouped by deduction percentage rounded to two decimals, and KIF lines
            // all fall into one group with key 0. KUF lines with Odbit 100, 100 and 50 give two
            // rows.
            foreach (var q in lines.GroupBy(x => tip == "U" ? Math.Round(x.Odbit,2) : 0))
            {
                decimal gross=Math.Round(q.Sum(x=>(decimal)x.Iznos),2), neop=Math.Round(q.Sum(x=>(decimal)x.Neop),2);
                int sign = h.TypeId is 3 or 22 or 72 or 102 ? -1 : 1;
                gross *= sign; neop *= sign;
                // VAT is computed from the group totals, not summed from the per-line rounded
                // ledger figures. Both use the same 17/117 extraction.
                decimal taxable=Math.Round(gross-neop,2), pdv=h.Pdv?Math.Round(taxable*17/117m,2):0, bez=Math.Round(gross-pdv,2);
                // For type 102, the row totals are the sums of CreditNoteRules.Amounts per line,
                // as in the ledger branch.
                if (h.TypeId == 102)
                {
                    var rows = q.Select(x => CreditNoteRules.Amounts(x, h.Pdv)).ToList();
                    gross = rows.Sum(x => x.Gross); pdv = rows.Sum(x => x.Vat); bez = rows.Sum(x => x.Revenue);
                }
                // The key is clamped to 0..100. A KUF group with VAT 14.53 at 50% gives 7.26 to
                // deduct and 7.27 not to deduct; KIF rows carry zeros.
                decimal pct=Math.Clamp((decimal)q.Key,0,100), zaO=tip=="U"?Math.Round(pdv*pct/100m,2):0, zaN=tip=="U"?Math.Round(pdv-zaO,2):0;
                string an=VatDocumentNumber(h), proc=tip=="U"?"InsertKufRow":"InsertKifRow";
                using var doc = new SqlCommand(proc, cn,tx){CommandType=System.Data.CommandType.StoredProcedure};
                doc.Parameters.AddWithValue("@tipObj","C");doc.Parameters.AddWithValue("@sifObj",0);doc.Parameters.AddWithValue("@dio",dio);doc.Parameters.AddWithValue("@rbr",rbr++);doc.Parameters.AddWithValue("@tipFak",tipFak);doc.Parameters.AddWithValue("@brFak",an);doc.Parameters.AddWithValue("@tipKom",h.PartnerType);doc.Parameters.AddWithValue("@sifKom",h.PartnerId);doc.Parameters.AddWithValue("@datFak",h.DocumentDate);doc.Parameters.AddWithValue("@osnovica",bez);doc.Parameters.AddWithValue("@pdv",pdv);doc.Parameters.AddWithValue("@iznosSaPDV",gross);
                // KUF rows also take the deduction split and the receipt date; KIF rows take a
                // zero rabat instead.
                if(tip=="U"){doc.Parameters.AddWithValue("@zaOdbiti",zaO);doc.Parameters.AddWithValue("@zaNeodbiti",zaN);doc.Parameters.AddWithValue("@datum",h.ReceiptDate);}else doc.Parameters.AddWithValue("@rabat",0m);
                await doc.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Storno types are looked up under their base type: 3 as 104, 72 as 71, and 22 as 21. When
        /// no configured row exists, advance types fall back to "A" and all others to "O".
        /// </summary>
        private async Task<string> ResolveVatInvoiceTypeAsync(SqlConnection cn, SqlTransaction tx, string tip, int typeId)
        {
            int second = typeId == 3 ? 104 : typeId == 72 ? 71 : typeId == 22 ? 21 : typeId;
            using (var cmd=new SqlCommand("SELECT TOP 1 TIPKUFKIF FROM KufKifTipUlaznogDokumenta WHERE TIP=@tip AND TIPOBJ='C' AND TIPULAZ=@td", cn,tx)){cmd.Parameters.AddWithValue("@tip",tip);cmd.Parameters.AddWithValue("@td",second);var v=(await cmd.ExecuteScalarAsync())?.ToString()?.Trim();if(!string.IsNullOrWhiteSpace(v))return v;}
            return typeId is 21 or 22 or 71 or 72 ? "A" : "O";
        }

        /// <summary>
        /// Type 102 always uses "KO-" plus the built number and ignores the reference. Storno types
        /// 3, 22 and 72 get an "ST-" prefix unless it is already there in any case; reference "123"
        /// on type 3 gives "ST-123", while "st-123" stays unchanged.
        /// </summary>
        private static string VatDocumentNumber(FinancialDocumentHeader h)
        {
            if (h.TypeId == 102) return "KO-" + FormDocumentNumber(h);
            string number = string.IsNullOrWhiteSpace(h.Reference) ? FormDocumentNumber(h) : h.Reference.Trim();
            return h.TypeId is 3 or 22 or 72 && !number.StartsWith("ST-", StringComparison.OrdinalIgnoreCase) ? "ST-" + number : number;
        }
        /// <summary>
        /// Object "B", id 2, type 1, number 15 gives "B2/1-15".
        /// </summary>
        private static string FormDocumentNumber(FinancialDocumentHeader h) => $"{h.ObjectType}{h.ObjectId}/{h.TypeId}-{h.Number}";
        /// <summary>
        /// Objects of type "B" give BLU for type 1 and BLI for any other type. Other objects get a
        /// code per type, and AUTO for a type with no code.
        /// </summary>
        private static string GetJournalType(FinancialDocumentHeader h) => h.ObjectType == "B" ? (h.TypeId == 1 ? "BLU" : "BLI") : (h.TypeId == 41 ? "URA" : h.TypeId == 49 ? "ZT" : h.TypeId == 104 ? "IRA" : h.TypeId == 3 ? "STIRA" : h.TypeId == 102 ? "KO" : h.TypeId == 71 ? "AVA" : h.TypeId == 72 ? "STAVA" : h.TypeId == 21 ? "AVD" : h.TypeId == 22 ? "STAVD" : h.TypeId == 112 ? "KOMP" : "AUTO");
        /// <summary>
        /// The trailing dash is removed when Description is empty, so "Kompenzacija 5 - " becomes
        /// "Kompenzacija 5".
        /// </summary>
        private static string GetJournalDescription(FinancialDocumentHeader h) => $"{GetTypeName(h.TypeId)} {h.Number} - {h.Description}".Trim().TrimEnd('-').Trim();
        /// <summary>
        /// The types here match the tip switches in WriteVatBookAsync and
        /// DeleteVatBookRowsForSourceAsync. Any other type gives an empty name.
        /// </summary>
        private static string GetVatBookName(int typeId) => typeId is 41 or 49 or 21 or 22 ? "KUF" : typeId is 104 or 3 or 102 or 71 or 72 ? "KIF" : "";
        private static string GetTypeName(int typeId) => typeId switch { 1=>"Naplata blagajne",51=>"Isplata blagajne",41=>"Ulazni račun",49=>"Zavisni trošak",104=>"Izlazni račun",3=>"Storno izlaznog računa",102=>"Knjižna obavijest",71=>"Avans kupca",72=>"Storno avansa kupca",21=>"Avans dobavljača",22=>"Storno avansa dobavljača", 112=>"Kompenzacija", _=>$"Dokument {typeId}" };
        /// <summary>
        /// Null or empty gives "". Longer text is cut to its first 40 characters; shorter text is
        /// returned as is.
        /// </summary>
        private static string Trim40(string s) => string.IsNullOrEmpty(s)?"":(s.Length>40?s.Substring(0,40):s);
    }
}
