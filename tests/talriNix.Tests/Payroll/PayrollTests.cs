/*
 * Tests payroll against the payroll database that ReadyAsync creates and the company business
 * database that receives the GK postings. Most tests build a fresh two-worker calculation with
 * TwoWorkerCalculationAsync in a year and month no other test uses, so calculations never collide
 * on a period. A calculation is edited while open and then locked with CloseCalculationAsync.
 * Posting and payment orders require the lock, and once posted a calculation can be neither posted
 * again nor deleted. The test that changes the shared payroll settings restores them in a finally
 * block.
 */
using System.Text;
using System.Xml.Linq;
using talriNix.Models;
using talriNix.Services;
using talriNix.Tests.Common;
using Xunit;

namespace talriNix.Tests.Payroll;

/// <summary>
/// The payroll jobs of PayrollWindow through the services its windows call. The expected figures are worked
/// by hand from the stored rates (see PayrollDatabase): gross → worker contributions → tax base after the allowance → tax → net.
/// </summary>
[Collection(DatabaseCollection.Name)]
public class PayrollTests : PayrollDatabase
{
    public PayrollTests(DatabaseFixture db) : base(db) { }

    /// <summary>
    /// Database amounts come back as object; this turns them into decimal for sums and comparisons.
    /// </summary>
    static decimal D(object o) => Convert.ToDecimal(o);

    [Fact]
    public async Task The_payroll_database_is_created_for_the_company_with_its_rates_and_GK_accounts()
    {
        // The returned id is the company under which the payroll data is kept.
        var firmaId = await Svc.CreateDatabaseAndInitializeAsync();

        Assert.True(await Svc.DatabaseExistsAsync());
        // The id matches FirmaIDf of the settings row for the fixture's business database.
        Assert.Equal(firmaId, Convert.ToInt32(Rows(Db.Config.SettingsDatabase, "SELECT FirmaIDf FROM dbo.Firme WHERE Baza=@b", ("@b", Db.BusinessDatabase)).Single()[0]));
        // A second call finds the same company, returns the same id and leaves a single PlateFirma
        // row.
        Assert.Equal(firmaId, await Svc.CreateDatabaseAndInitializeAsync());
        Assert.Single(Rows(PayrollService.PayrollDatabase, "SELECT Naziv FROM dbo.PlateFirma WHERE FirmaID=@f", ("@f", firmaId)));
        var rates = await Svc.GetRatesAsync();
        // Employer rates in stored order: 6, 4 and 0.5 %.
        Assert.Equal(new[] { 6m, 4m, 0.5m }, rates.Where(x => x.Tip == "Poslodavac").Select(x => x.Procenat));
        Assert.Equal(new[] { 17m, 12.5m, 1.5m }, rates.Where(x => x.Tip == "Radnik").Select(x => x.Procenat));
        var accounts = await Svc.GetPostingAccountsAsync();
        // Twelve posting accounts are seeded, and gross pay posts 5200 debit against 4500 credit.
        Assert.Equal(12, accounts.Count);
        Assert.Contains(accounts, x => x.Vrsta == "BrutoPlate" && x.KontoMD == "5200" && x.KontoPOT == "4500");
    }

    [Fact]
    public async Task A_worker_is_saved_with_contract_and_tax_card_and_the_next_ones_close_the_previous()
    {
        await ReadyAsync();
        var w = new PayrollWorker { Ime = "Selma", Prezime = "Mujić", JMBG = "0606885176009", DatumZaposlenja = new(2026, 1, 1), Opcina = "Ilidža", SifraOpcine = "079" };
        // The first contract starts in January with 168 hours and a job title.
        await Svc.SaveWorkerAsync(w, new PayrollContract { PlataBruto = 1800m, BrojSati = 168, RadnoMjesto = "Referent", DatumOd = new(2026, 1, 1) });
        Assert.True(w.ID > 0);

        w.Adresa = "Butmirska 12"; // PayrollWorkerEditWindow: the new contract takes the editor's gross, the open contract's hours and job title
        // A contract from April closes the open one on March 31.
        await Svc.SaveWorkerAsync(w, new PayrollContract { PlataBruto = 2000m, DatumOd = new(2026, 4, 1) });
        await Svc.SaveWorkerAsync(w, new PayrollContract { PlataBruto = 2100m, DatumOd = new(2026, 4, 1) }); // saved again the same day: the last save is the contract
        var saved = (await Svc.GetWorkersAsync(true)).Single(x => x.ID == w.ID);
        // FBiH and 8 daily hours are filled in although the worker object never set them.
        Assert.Equal(("Selma Mujić", "Butmirska 12", "FBiH", 8), (saved.ImePrezime, saved.Adresa, saved.Entitet, saved.DnevnoRadnoSati));
        var contracts = (await Svc.GetContractsAsync()).Where(x => x.RadnikID == w.ID).OrderBy(x => x.ID).ToList();
        // Both earlier contracts end on March 31, and only the last one stays open and active.
        Assert.Equal(new DateTime?[] { new(2026, 3, 31), new(2026, 3, 31), null }, contracts.Select(x => x.DatumDo));
        Assert.Equal(new[] { "Neaktivan", "Neaktivan", "Aktivan" }, contracts.Select(x => x.Status));
        var current = (await Svc.GetCurrentContractAsync(w.ID, new(2026, 5, 1)))!;
        Assert.Equal((2100m, 168, "Referent"), (current.PlataBruto, current.BrojSati, current.RadnoMjesto));
        // A February date still finds the first contract.
        Assert.Equal(1800m, (await Svc.GetCurrentContractAsync(w.ID, new(2026, 2, 1)))!.PlataBruto);

        // A tax card saved without amounts gets a basic allowance of 3600 and factor 1, as the
        // check of the second card shows.
        await Svc.SaveTaxCardAsync(new PayrollTaxCard { RadnikID = w.ID, DatumOd = new(2026, 1, 1) });
        await Svc.SaveTaxCardAsync(new PayrollTaxCard { RadnikID = w.ID, FaktorDjeca = 0.5m, BrojDjece = 1, DatumOd = new(2026, 7, 1) });
        var cards = (await Svc.GetTaxCardsAsync()).Where(x => x.RadnikID == w.ID).OrderBy(x => x.DatumOd).ToList();
        // The July card closes the January card on June 30.
        Assert.Equal(new DateTime?[] { new(2026, 6, 30), null }, cards.Select(x => x.DatumDo));
        Assert.Equal((3600m, 1m, 0.5m), (cards[1].OsnovniOdbitak, cards[1].Faktor, cards[1].FaktorDjeca));
        var listed = (await Svc.GetWorkersAsync(true)).Single(x => x.ID == w.ID); // Radnici: Porez. kart., Dijete, Pob. lice
        // The child flag follows BrojDjece 1 on the open card, and no dependent was given.
        Assert.Equal((true, true, false), (listed.ImaPoreznuKarticu, listed.ImaDijete, listed.ImaPobLice));
    }

    [Fact]
    public async Task Workers_are_imported_from_a_MIP_1023_XML_once()
    {
        await ReadyAsync();
        // A unique temporary path; the finally block deletes the file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <Obrazac1023><PorezniPeriodMjesec>2</PorezniPeriodMjesec><PorezniPeriodGodina>2026</PorezniPeriodGodina>
             <Zaposlenik><JMBG>1212945175037</JMBG><ImePrezime>Hodžić Amra</ImePrezime><OpcinaPrebivalista>Centar</OpcinaPrebivalista>
              <BrutaPlaca>1.850,00</BrutaPlaca><BrojRadnihSati>176</BrojRadnihSati><IznosLicnogOdbitka>450,00</IznosLicnogOdbitka></Zaposlenik>
             <Zaposlenik><JMBG>1212945175036</JMBG><ImePrezime>Krivić Emir</ImePrezime><BrutaPlaca>1000</BrutaPlaca></Zaposlenik>
            </Obrazac1023>
            """);
        try
        {
            // PayrollImportWindow: Browse_Click, then Import_Click with the employment date taken from the file's period
            var rows = PayrollWorkerImportService.Read(path);
            PayrollWorkerImportService.MarkExisting(rows, await Svc.GetWorkersAsync(true));
            // The first worker is new, and the second is refused because its JMBG check digit is
            // wrong.
            Assert.Equal(new[] { "Novi", "Greška" }, rows.Select(x => x.Status));
            Assert.Equal("Kontrolna cifra JMBG-a nije ispravna.", rows[1].Poruka);
            var row = rows[0];
            // ImePrezime is split surname first, sex and birth date are taken from the JMBG, and
            // the period starts on the 1st of the file's month 2/2026.
            Assert.Equal(("Hodžić", "Amra", "Ž", new DateTime(1945, 12, 12), new DateTime(2026, 2, 1)), (row.Prezime, row.Ime, row.Spol, row.DatumRodjenja!.Value, row.PeriodOd!.Value));
            var (w, c) = PayrollWorkerImportService.ToModels(row, new ImportDefaults { DatumZaposlenja = row.PeriodOd.Value });
            await Svc.SaveWorkerAsync(w, c);

            var saved = (await Svc.GetWorkersAsync(true)).Single(x => x.ID == w.ID);
            // OpcinaPrebivalista lands in Grad, IznosLicnogOdbitka in LicniOdbitak and
            // BrojRadnihSati in the hours norm.
            Assert.Equal(("1212945175037", "Centar", 450m, 176, new DateTime(2026, 2, 1)), (saved.JMBG, saved.Grad, saved.LicniOdbitak, saved.NormaRadniSati, saved.DatumZaposlenja));
            var contract = (await Svc.GetContractsAsync()).Single(x => x.RadnikID == w.ID);
            // The gross 1.850,00, written in local format, becomes 1850 on a monthly contract.
            Assert.Equal((1850m, 176, "Mjesecni"), (contract.PlataBruto, contract.BrojSati, contract.TipObracuna));
            Assert.StartsWith("UVEZENO", contract.Napomena);

            var again = PayrollWorkerImportService.Read(path);
            PayrollWorkerImportService.MarkExisting(again, await Svc.GetWorkersAsync(true));
            // Read again after the save, the same JMBG is marked as already existing.
            Assert.Equal("Već postoji", again[0].Status);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Workers_are_read_from_a_CSV_with_its_header_names_and_repeated_JMBG_refused()
    {
        await ReadyAsync();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // The file is UTF-8 without a BOM, uses semicolons and the local number format, has one
        // empty hours cell and repeats one JMBG.
        File.WriteAllText(path, "JMBG;Prezime;Ime;Općina;Šifra općine;Bruto;Sati\r\n0404865174008;Kovač;Emir;Novi Grad;078;1.234,56;168\r\n0505875175003;Ramić;Ena;Centar;077;2000;\r\n0505875175003;Ramić;Ena;Centar;077;2000;\r\n", new UTF8Encoding(false));
        try
        {
            var rows = PayrollWorkerImportService.Read(path);
            PayrollWorkerImportService.MarkExisting(rows, await Svc.GetWorkersAsync(true));
            // A JMBG repeated within the file is refused from its second occurrence on.
            Assert.Equal(new[] { "Novi", "Novi", "Greška" }, rows.Select(x => x.Status));
            Assert.Equal("JMBG se u fajlu ponavlja.", rows[2].Poruka);
            // Headers with diacritics are matched by name, and 1.234,56 reads as 1234.56.
            Assert.Equal(("Kovač", "Emir", "Novi Grad", "078", 1234.56m, 168), (rows[0].Prezime, rows[0].Ime, rows[0].Opcina, rows[0].SifraOpcine, rows[0].BrutoPlata, rows[0].BrojSati));
            // An empty hours cell gives 174.
            Assert.Equal(174, rows[1].BrojSati);

            var (w, c) = PayrollWorkerImportService.ToModels(rows[0], new ImportDefaults { DatumZaposlenja = new(2026, 1, 1) });
            await Svc.SaveWorkerAsync(w, c);
            var saved = (await Svc.GetWorkersAsync(true)).Single(x => x.ID == w.ID);
            // With no allowance in the file the basic 300 is used, and sex M is taken from the
            // JMBG.
            Assert.Equal(("078", 300m, "M"), (saved.SifraOpcine, saved.LicniOdbitak, saved.Spol));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task A_monthly_calculation_of_two_workers_goes_from_gross_through_contributions_and_allowance_to_tax_and_net()
    {
        var (id, a, b) = await TwoWorkerCalculationAsync(2024, 3);
        var items = await Svc.GetCalculationItemsAsync(id);
        // Items come in worker order, A then B.
        Assert.Equal(new[] { a.ID, b.ID }, items.Select(x => x.RadnikID));

        // A: 2000,00 + minuli 2 % 40,00 = 2040,00; PIO 346,80 + ZO 255,00 + nezap. 30,60 = 632,40;
        //    base 2040,00 − 632,40 − 450,00 = 957,60; tax 95,76; net 2040,00 − 632,40 − 95,76 = 1311,84; employer 122,40 + 81,60 + 10,20 = 214,20
        var x = items[0];
        Assert.Equal((2000m, 2m, 40m, 2040m), (x.BrutoPlataBaza, x.MinuliRadProc, x.MinuliRadIznos, x.Bruto));
        Assert.Equal((346.80m, 255.00m, 30.60m, 632.40m), (x.PIOradnik, x.ZdravstvoRadnik, x.NezaposlenostRadnik, x.DoprinosiRadnik));
        Assert.Equal((450m, 957.60m, 95.76m, 1311.84m), (x.LicniOdbitak, x.PoreznaOsnovica, x.Porez, x.Neto));
        Assert.Equal((122.40m, 81.60m, 10.20m, 214.20m, 2254.20m), (x.PIOPoslodavac, x.ZdravstvoPoslodavac, x.NezaposlenostPoslodavac, x.DoprinosiPoslodavac, x.UkupniTrosak));
        // A's hours default to the 174 h fund, and the hourly gross 2000 / 174 = 11.494 rounds to
        // 11.49.
        Assert.Equal((174m, 11.49m), (x.SatiRad, x.SatnicaBruto!.Value));

        // B: 8,50 × 160 h = 1360,00; contributions 231,20 + 170,00 + 20,40 = 421,60; base 1360,00 − 421,60 − 300,00 = 638,40;
        //    tax 63,84; net 874,56; employer 81,60 + 54,40 + 6,80 = 142,80
        var y = items[1];
        // B is paid for its 160 contract hours, not for the fund.
        Assert.Equal((1360m, 0m, 1360m, 160m), (y.BrutoPlataBaza, y.MinuliRadProc, y.Bruto, y.SatiRad));
        Assert.Equal((421.60m, 300m, 638.40m, 63.84m, 874.56m, 142.80m), (y.DoprinosiRadnik, y.LicniOdbitak, y.PoreznaOsnovica, y.Porez, y.Neto, y.DoprinosiPoslodavac));
        // With no deductions, the amount to pay equals net.
        Assert.Equal(874.56m, y.NetoZaIsplatu);

        var calc = await CalculationAsync(id);
        // The period shows as MM/yyyy, the status is Radna while open, and the payment date is
        // April 10.
        Assert.Equal(("03/2024", "Radna", 174, new DateTime(2024, 4, 10)), (calc.Period, calc.Status, calc.FondSatiMjeseca, calc.DatumIsplate!.Value));
        // A second calculation for the same month is refused.
        var again = await Assert.ThrowsAnyAsync<Exception>(() => Svc.CreateCalculationAsync(2024, 3, 174));
        Assert.Contains("već postoji", again.Message);
    }

    [Fact]
    public async Task An_edited_calculation_is_recalculated_locked_against_changes_and_posts_balanced()
    {
        var (id, a, _) = await TwoWorkerCalculationAsync(2024, 5);
        var types = await Svc.GetIncomeTypesAsync();
        // Edits are made on the loaded item and saved back, and the save recalculates it.
        var x = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == a.ID);
        // PayrollCalculationEditWindow: 10 overtime hours, a bonus inside the gross and a meal allowance outside it
        x.PrekovremeniSati = 10;
        foreach (var (naziv, iznos) in new[] { ("Stimulacija / bonus", 100m), ("Topli obrok", 150m) })
        {
            // Income types are looked up by name, and their gross and taxable flags are copied
            // onto the item.
            var t = types.Single(q => q.Naziv == naziv);
            x.Prihodi.Add(new PayrollIncomeItem { VrstaPrihodaID = t.ID, Naziv = t.Naziv, Iznos = iznos, UlaziUBruto = t.UlaziUBruto, Oporezivo = t.Oporezivo });
        }
        await Svc.SaveCalculationItemAsync(x);

        // hourly 2000 / 174 = 11,49; overtime 10 × 11,49 × 1,5 = 172,35; base 2172,35; minuli 2 % 43,45; + bonus 100 = 2315,80
        // contributions 393,69 + 289,48 + 34,74 = 717,91; base 2315,80 − 717,91 − 450 = 1147,89; tax 114,79; net 1483,10; + meal 150 = 1633,10
        var e = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == a.ID);
        // Hours are 184 = 174 + 10 overtime.
        Assert.Equal((11.49m, 184m, 2172.35m, 43.45m, 100m, 2315.80m), (e.SatnicaBruto!.Value, e.SatiRad, e.BrutoPlataBaza, e.MinuliRadIznos, e.DodaciUkupno, e.Bruto));
        Assert.Equal((393.69m, 289.48m, 34.74m, 717.91m), (e.PIOradnik, e.ZdravstvoRadnik, e.NezaposlenostRadnik, e.DoprinosiRadnik));
        Assert.Equal((1147.89m, 114.79m, 1483.10m, 150m, 1633.10m), (e.PoreznaOsnovica, e.Porez, e.Neto, e.NaknadeVanBruto, e.NetoZaIsplatu));
        // Employer contributions are 10.5 % of 2315.80 = 243.159, rounded to 243.16; total cost is
        // 2315.80 + 243.16 = 2558.96.
        Assert.Equal((243.16m, 2558.96m), (e.DoprinosiPoslodavac, e.UkupniTrosak));

        // After the lock, saving an item and locking again both throw.
        await Svc.CloseCalculationAsync(id);
        Assert.Equal("Zaključan", (await CalculationAsync(id)).Status);
        var locked = await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.SaveCalculationItemAsync(e));
        Assert.Contains("zaključan", locked.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.CloseCalculationAsync(id));

        var preview = await Svc.GetPostingPreviewAsync(id);
        // The posting preview must balance before anything is posted.
        Assert.Equal(preview.Sum(r => r.Duguje), preview.Sum(r => r.Potrazuje));
        var brNal = await Svc.PostToGeneralLedgerAsync(id);
        var gk = Rows(Db.BusinessDatabase, "SELECT RTRIM(konto),duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", ("@n", brNal));
        Assert.Equal(gk.Sum(r => D(r[1])), gk.Sum(r => D(r[2])));
        // The meal allowance, which is outside gross, posts 150 to the debit of 5230.
        Assert.Contains(gk, r => (string)r[0] == "5230" && D(r[1]) == 150m);
    }

    [Fact]
    public async Task A_locked_calculation_with_a_capped_deduction_posts_a_balanced_PLAT_journal_to_the_company_GK_once()
    {
        var (id, _, b) = await TwoWorkerCalculationAsync(2024, 7);
        // PayrollCalculationEditWindow › obustava: a loan of 1000,00 is cut to 50 % of B's net 874,56 = 437,28, the union fee after it gets nothing
        var kredit = (await Svc.GetDeductionTypesAsync()).Single(t => t.Sifra == "KREDIT");
        var sind = (await Svc.GetDeductionTypesAsync()).Single(t => t.Sifra == "SIND");
        var y = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == b.ID);
        y.Obustave.Add(new PayrollDeduction { VrstaID = kredit.ID, Naziv = "Kredit", Iznos = 1000m, Primatelj = "Banka d.d.", BrojRacuna = "1610000000000000" });
        y.Obustave.Add(new PayrollDeduction { VrstaID = sind.ID, Naziv = "Sindikat", Iznos = 10m });
        // Saving the deductions applies the cap, and the union fee, with nothing left for it, is
        // not kept at all.
        await Svc.SaveCalculationDeductionsAsync(y);
        y = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == b.ID);
        Assert.Equal(437.28m, y.Obustave.Single().Iznos);
        // The amount to pay is 874.56 − 437.28 = 437.28.
        Assert.Equal(437.28m, y.NetoZaIsplatu);

        // Posting a calculation that is still open is refused.
        var unlocked = await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.PostToGeneralLedgerAsync(id));
        Assert.Contains("zaključan", unlocked.Message);
        await Svc.CloseCalculationAsync(id);
        var brNal = await Svc.PostToGeneralLedgerAsync(id);

        // The journal is of type PLAT and is described with the period.
        Assert.Equal(new object[] { "PLAT", "Plate 07/2024" }, Rows(Db.BusinessDatabase, "SELECT TIPNAL,OPIS FROM dbo.OpisNaloga WHERE BRNAL=@n", ("@n", brNal)).Single());
        // Debits 3400 + 357 + 437.28 = 4194.28 equal the credits 2186.40 + 159.60 + 578 + 425 + 51
        // + 204 + 136 + 17 + 437.28; the deduction moves 437.28 from 4500 to 4554.
        var gk = Rows(Db.BusinessDatabase, "SELECT RTRIM(konto),duguje,potrazuje FROM dbo.GlavnaKnjiga WHERE brnal=@n ORDER BY rbr", ("@n", brNal))
            .Select(r => ((string)r[0], D(r[1]), D(r[2]))).ToList();
        // gross 2040,00 + 1360,00; net 1311,84 + 874,56; tax 95,76 + 63,84; worker and employer contributions of A and B; the deduction
        Assert.Equal(new[]
        {
            ("5200", 3400.00m, 0m), ("2000", 0m, 2186.40m), ("4510", 0m, 159.60m), ("4520", 0m, 578.00m), ("4530", 0m, 425.00m), ("4540", 0m, 51.00m),
            ("5210", 357.00m, 0m), ("4521", 0m, 204.00m), ("4531", 0m, 136.00m), ("4541", 0m, 17.00m), ("4500", 437.28m, 0m), ("4554", 0m, 437.28m)
        }, gk);
        // The calculation keeps its journal number, and after that a second post and a delete are
        // both refused.
        Assert.Equal(brNal, (await CalculationAsync(id)).BrNal);
        var twice = await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.PostToGeneralLedgerAsync(id));
        Assert.Contains("već knjižen", twice.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.DeleteCalculationAsync(id));
    }

    [Fact]
    public async Task A_workers_monthly_deduction_is_loaded_into_the_calculation_and_an_unposted_calculation_is_deleted_with_its_rows()
    {
        var (id, _, b) = await TwoWorkerCalculationAsync(2024, 11);
        // PayrollWorkerDeductionsWindow: a union fee from January; PayrollCalculationEditWindow › "Učitaj mjesečne obustave"
        var sind = (await Svc.GetDeductionTypesAsync()).Single(t => t.Sifra == "SIND");
        // A fixed deduction open from January 2024.
        await Svc.SaveWorkerFixedDeductionAsync(b.ID, new PayrollDeduction { VrstaID = sind.ID, Naziv = "Sindikat", Iznos = 15m, DatumOd = new(2024, 1, 1) });
        // A deduction that ended in 2023, before the November 2024 calculation month.
        await Svc.SaveWorkerFixedDeductionAsync(b.ID, new PayrollDeduction { VrstaID = sind.ID, Naziv = "Stari kredit", Iznos = 50m, DatumOd = new(2023, 1, 1), DatumDo = new(2023, 12, 31) });
        Assert.Equal(2, (await Svc.GetWorkerFixedDeductionsAsync(b.ID)).Count);
        var y = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == b.ID);
        // Only deductions in force in the calculation's month are loaded, so the expired one is
        // left out.
        y.Obustave = await Svc.GetFixedDeductionsForItemAsync(y.ID);
        Assert.Equal("Sindikat", y.Obustave.Single().Naziv);
        await Svc.SaveCalculationDeductionsAsync(y);
        // The fee of 15 comes off the net of 874.56.
        Assert.Equal(874.56m - 15m, (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == b.ID).NetoZaIsplatu);

        // An unposted calculation is deleted together with its items and their deductions.
        await Svc.DeleteCalculationAsync(id);
        Assert.DoesNotContain(await Svc.GetCalculationsAsync(), c => c.ID == id);
        Assert.Empty(Rows(PayrollService.PayrollDatabase, "SELECT ID FROM dbo.PlateObracunObustave WHERE ObracunStavkaID=@s", ("@s", y.ID)));
        Assert.Empty(Rows(PayrollService.PayrollDatabase, "SELECT ID FROM dbo.PlateObracunStavke WHERE ObracunID=@o", ("@o", id)));
    }

    [Fact]
    public async Task Payment_orders_of_a_locked_calculation_go_per_worker_per_fund_and_per_municipality()
    {
        var (id, a, b) = await TwoWorkerCalculationAsync(2024, 9);
        // Payment orders are refused before the calculation is locked.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => Svc.GenerateVirmaniAsync(id));
        Assert.Contains("zaključavanja", early.Message);
        await Svc.CloseCalculationAsync(id);

        var v = await Svc.GenerateVirmaniAsync(id);
        (string, string, decimal)[] Of(string tip) => v.Where(q => q.TipUplate == tip).Select(q => (q.Primatelj, q.BrojRacunaPrimatelj, q.Iznos)).ToArray();
        // Net goes to each worker's own account, with the recipient named surname first.
        Assert.Equal(new[] { ("Alić Test", a.BrojRacuna, 1311.84m), ("Begić Test", b.BrojRacuna, 874.56m) }, Of("NETO"));
        // PIO 578,00 + 204,00; health 561,00: 10,2 % solidarity 57,22 and 89,8 % by municipality (A 336,60 → 302,27, B 224,40 → 201,51);
        // unemployment 68,00: 30 % federal 20,40 and 70 % by municipality (A 40,80 → 28,56, B 27,20 → 19,04); tax by municipality
        Assert.Equal(782.00m, Of("PIO").Single().Item3);
        Assert.Equal(57.22m, Of("ZDR_SOL").Single().Item3);
        Assert.Equal(new[] { ("Zdravstvo — Centar", 302.27m), ("Zdravstvo — Novi Grad", 201.51m) }, Of("ZDR").Select(q => (q.Item1, q.Item3)));
        Assert.Equal(20.40m, Of("NEZ_FED").Single().Item3);
        // Unemployment orders per municipality, A then B.
        Assert.Equal(new[] { 28.56m, 19.04m }, Of("NEZ").Select(q => q.Item3));
        // Tax orders per municipality: 95.76 for A's, 63.84 for B's.
        Assert.Equal(new[] { 95.76m, 63.84m }, Of("POREZ").Select(q => q.Item3));

        await Svc.SetVirmanPaidAsync(v[0].ID, true);
        var paid = (await Svc.GetVirmaniAsync(id)).Single(q => q.ID == v[0].ID);
        // Marking an order paid sets its status and today's date.
        Assert.Equal(("Plaćeno", DateTime.Today), (paid.Status, paid.DatumUplate!.Value));
    }

    [Fact]
    public async Task MIP_1023_and_GIP_1022_XML_carry_the_calculated_figures()
    {
        var (id, a, b) = await TwoWorkerCalculationAsync(2025, 3);
        // JIB, address and activity code go into the report header.
        await Svc.SaveTaxReportSettingsAsync(new PayrollTaxReportSettings { JIB = "4200000000009", Adresa = "Titova 1, Sarajevo", SifraDjelatnosti = "62.01" });
        var calc = await CalculationAsync(id);
        var items = await Svc.GetCalculationItemsAsync(id);
        var workers = await Svc.GetWorkersAsync(true);

        XNamespace ns = "urn:PaketniUvozObrazaca_V1_0.xsd";
        var mip = XDocument.Parse(await PayrollReportsService.BuildMipXmlAsync(calc, items, workers));
        var first = mip.Descendants(ns + "PodaciOPrihodima").First();
        string V(XElement e, string n) => e.Element(ns + n)!.Value;
        // Amounts are written with a dot and two decimals, the factor with three, then
        // municipality code 077 and the calculation's payment date.
        Assert.Equal(("1503985170008", "2040.00", "632.40", "1.500", "450.00", "957.60", "95.76", "077", "2025-04-10"),
            (V(first, "Jmb"), V(first, "BrutoPlaca"), V(first, "Doprinosi"), V(first, "FaktorLicnogOdbitka"), V(first, "IznosLicnogOdbitka"), V(first, "OsnovicaPoreza"), V(first, "IznosPoreza"), V(first, "OpcinaPrebivalista"), V(first, "DatumIsplate")));
        var dio3 = mip.Descendants(ns + "Dio3").Single();
        // Totals: employer PIO 122.40 + 81.60 = 204, ZO 136, unemployment 17; income 2040 + 1360 =
        // 3400; worker contributions 632.40 + 421.60 = 1054; allowances 450 + 300 = 750; tax
        // 159.60.
        Assert.Equal(("204.00", "136.00", "17.00", "3400.00", "1054.00", "750.00", "159.60"),
            (V(dio3, "PIO"), V(dio3, "ZO"), V(dio3, "OsiguranjeOdNezaposlenosti"), V(dio3, "Prihod"), V(dio3, "Doprinosi"), V(dio3, "LicniOdbici"), V(dio3, "Porez")));

        // B is replaced by a copy with an empty municipality code, which makes the MIP build
        // throw.
        var noMunicipality = workers.Select(w => w.ID == b.ID ? new PayrollWorker { ID = w.ID, JMBG = w.JMBG, SifraOpcine = "" } : w).ToList();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => PayrollReportsService.BuildMipXmlAsync(calc, items, noMunicipality));
        Assert.Contains("šifru općine", refused.Message);

        // The GIP is built for A's year with a single month.
        var gip = XDocument.Parse(await PayrollReportsService.BuildGipXmlAsync(2025, a, new() { (calc, items.Single(i => i.RadnikID == a.ID)) }));
        var month = gip.Descendants(ns + "PodaciOPrihodimaDoprinosimaIPorezu").Single();
        // Mjesec is the payment month 4, while the pay period is 03/2025.
        Assert.Equal(("4", "03/2025", "2040.00", "1311.84"), (V(month, "Mjesec"), V(month, "IsplataZaMjesecIGodinu"), V(month, "BrutoPlaca"), V(month, "NetoPlaca")));
        // The name is written first name first, unlike the payment orders.
        Assert.Equal("Test Alić", gip.Descendants(ns + "ImeIPrezime").Single().Value);
    }

    [Fact]
    public async Task The_firms_seniority_rate_is_saved_and_used_by_the_next_calculation()
    {
        await ReadyAsync();
        var before = await Svc.GetPayrollSettingsAsync();
        // Defaults are 0.4 % a year, applied automatically.
        Assert.Equal((0.4m, true), (before.MinuliRadStopaGodisnje, before.AutomatskiMinuliRad));
        // The try/finally puts the previous settings back even when an assertion fails, since
        // every test shares them.
        try
        {
            // PayrollWindow › Stope i računi: 0,5 % a year; A's 5 years give 2,5 % of 2000,00 = 50,00
            await Svc.SavePayrollSettingsAsync(new PayrollSettings { MinuliRadStopaGodisnje = 0.5m, AutomatskiMinuliRad = true });
            Assert.Equal(0.5m, (await Svc.GetPayrollSettingsAsync()).MinuliRadStopaGodisnje);
            // The new rate must reach a calculation built after the save.
            var (id, a, _) = await TwoWorkerCalculationAsync(2025, 6);
            var x = (await Svc.GetCalculationItemsAsync(id)).Single(i => i.RadnikID == a.ID);
            // 5 years × 0.5 = 2.5 % of 2000 = 50, giving a gross of 2050.
            Assert.Equal((2.5m, 50m, 2050m), (x.MinuliRadProc, x.MinuliRadIznos, x.Bruto));
        }
        finally { await Svc.SavePayrollSettingsAsync(before); }
    }

    [Fact]
    public async Task The_calculator_net_from_gross_and_the_contract_gross_from_net_agree()
    {
        await ReadyAsync();
        // PayrollCalculatorWindow: gross 2000,00, minuli 2 %, allowance 450,00 → the figures of worker A above
        var r = await Svc.CalculatePreviewAsync(2000m, 2m, 450m);
        Assert.Equal((40m, 2040m, 632.40m, 957.60m, 95.76m, 1311.84m, 214.20m, 2254.20m),
            (r.MinuliRadIznos, r.Bruto, r.DoprinosiRadnik, r.PoreznaOsnovica, r.Porez, r.Neto, r.DoprinosiPoslodavac, r.UkupniTrosak));

        // PayrollContractEditWindow, "Neto" entry: the target net 1311,84 of a worker with allowance 450,00 is stored as gross 2000,00
        var w = new PayrollWorker { Ime = "Kalkulator", Prezime = "Test", JMBG = "0707895177004", DatumZaposlenja = new(2026, 1, 1), LicniOdbitak = 450m };
        // A first contract with a token gross of 1 only creates the worker.
        await Svc.SaveWorkerAsync(w, new PayrollContract { PlataBruto = 1m, DatumOd = new(2026, 1, 1) });
        await Svc.SaveContractAsync(new PayrollContract { RadnikID = w.ID, NacinUnosaPlate = "Neto", CiljnaNetoPlata = 1311.84m, MinuliRadProcenat = 2m, DatumOd = new(2026, 2, 1) });
        var stored = (await Svc.GetContractsAsync()).Single(x => x.RadnikID == w.ID && x.NacinUnosaPlate == "Neto");
        // The stored gross is worked back from the target net of 1311.84 to 2000.00.
        Assert.Equal(2000.00m, stored.PlataBruto);
    }
}
