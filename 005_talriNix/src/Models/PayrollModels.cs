/*
 * Defines the payroll data objects: workers, contracts, tax cards, monthly calculations and their
 * per-worker items with income and deduction lists. It also covers income and deduction types,
 * contribution rates, company settings, GL posting accounts, payment orders, calculator results
 * and print data. Most classes only carry values and defaults. The logic lies in a few computed
 * members: names and statuses, the month range of a calculation, and the amount paid out per
 * worker.
 */
namespace talriNix.Models;

/// <summary>Radnik (talriNix_PLATE.dbo.PlateRadnici); zadane vrijednosti su zadane vrijednosti kolona.</summary>
public sealed class PayrollWorker
{
    public int ID { get; set; }
    public int FirmaID { get; set; }
    public string Ime { get; set; } = "";
    public string Prezime { get; set; } = "";
    /// <summary>
    /// The result is trimmed, so a worker with only a surname has no leading space.
    /// </summary>
    public string ImePrezime => (Ime + " " + Prezime).Trim();
    public string JMBG { get; set; } = "";
    public DateTime DatumZaposlenja { get; set; } = DateTime.Today;
    public DateTime? DatumPrestanka { get; set; }
    public string Adresa { get; set; } = "";
    public string Grad { get; set; } = "";
    public string Opcina { get; set; } = "";
    public string SifraOpcine { get; set; } = "";
    public string Kanton { get; set; } = "";
    public string Entitet { get; set; } = "FBiH";
    public string Banka { get; set; } = "";
    public string BrojRacuna { get; set; } = "";
    public decimal MinuliRad { get; set; }
    /// <summary>
    /// The defaults are 174 monthly hours and a personal deduction of 300, which matches 3600 × 1 /
    /// 12 from the PayrollTaxCard defaults.
    /// </summary>
    public int NormaRadniSati { get; set; } = 174;
    public decimal LicniOdbitak { get; set; } = 300m;
    public decimal OsnovnaPlata { get; set; }
    public bool Aktivan { get; set; } = true;
    /// <summary>
    /// The payment kind is a string code that defaults to "1".
    /// </summary>
    public string VrstaIsplate { get; set; } = "1";
    public decimal RadniSatiUT { get; set; }
    public int StepenUvecanja { get; set; }
    public string SifraRadnogMjestaUT { get; set; } = "";
    public decimal DoprinosiPIOMIOzaUT { get; set; }
    public bool BeneficiraniStaz { get; set; }
    public bool RacunajMinuliAutomatski { get; set; }
    public DateTime DatumPocetkaMinulogRada { get; set; } = DateTime.Today;
    public string DjevojackoPrezime { get; set; } = "";
    public DateTime? DatumRodjenja { get; set; }
    public string Spol { get; set; } = "";
    public string Email { get; set; } = "";
    public string KontaktAdresa { get; set; } = "";
    public string PostanskiBroj { get; set; } = "";
    public string StrucnaSprema { get; set; } = "";
    public int DnevnoRadnoSati { get; set; } = 8;
    public int DnevnoRadnoMinuta { get; set; }
    public string OsnovaOsiguranja { get; set; } = "";
    public string Zanimanje { get; set; } = "";
    public string StrucnaSpremaRM { get; set; } = "";
    public string OsnovUplateDoprinosa { get; set; } = "";
    public int RanijiStazGodina { get; set; }
    public int RanijiStazMjeseci { get; set; }
    public int RanijiStazDana { get; set; }
    /// <summary>
    /// The status text depends only on Aktivan; DatumPrestanka is not checked.
    /// </summary>
    public string Status => Aktivan ? "Aktivan" : "Neaktivan";
    /// <summary>Iz važeće porezne kartice (dbo.PlatePorezneKartice), za listu radnika.</summary>
    public bool ImaPoreznuKarticu { get; set; }
    public bool ImaDijete { get; set; }
    public bool ImaPobLice { get; set; }
}

/// <summary>Ugovor radnika (dbo.PlateUgovori). TipObracuna: Mjesecni, Satni ili Dnevni.</summary>
public class PayrollContract
{
    public int ID { get; set; }
    public int RadnikID { get; set; }
    public string TipUgovora { get; set; } = "Neodređeno";
    public string TipObracuna { get; set; } = "Mjesecni";
    public decimal PlataBruto { get; set; }
    /// <summary>Bruto ili Neto (tada se bruto traži iz CiljnaNetoPlata).</summary>
    public string NacinUnosaPlate { get; set; } = "Bruto";
    public decimal? CiljnaNetoPlata { get; set; }
    public decimal? SatnicaBruto { get; set; }
    public decimal? DnevnicaBruto { get; set; }
    /// <summary>
    /// Hours are whole numbers, while days are decimal, so fractional days can be entered.
    /// </summary>
    public int BrojSati { get; set; } = 174;
    public decimal BrojDana { get; set; } = 22;
    public decimal? MinuliRadProcenat { get; set; }
    public DateTime DatumOd { get; set; } = DateTime.Today;
    public DateTime? DatumDo { get; set; }
    public string RadnoMjesto { get; set; } = "";
    public string Napomena { get; set; } = "";
}

/// <summary>Ugovor u listi ugovora, sa imenom radnika.</summary>
public sealed class PayrollContractRow : PayrollContract
{
    public string Radnik { get; set; } = "";
    /// <summary>
    /// A contract counts as active when it has no end date or ends today or later, compared by date
    /// only. A contract that ended yesterday shows as Neaktivan.
    /// </summary>
    public string Status => DatumDo is null || DatumDo.Value.Date >= DateTime.Today ? "Aktivan" : "Neaktivan";
}

/// <summary>Porezna kartica (dbo.PlatePorezneKartice): mjesečni lični odbitak = OsnovniOdbitak × (Faktor + FaktorDjeca + FaktorUzdrzavani) / 12.</summary>
public sealed class PayrollTaxCard
{
    public int ID { get; set; }
    public int RadnikID { get; set; }
    public string Radnik { get; set; } = "";
    /// <summary>
    /// With the defaults, the monthly deduction is 3600 × (1 + 0 + 0) / 12 = 300. Adding
    /// FaktorDjeca 0.5 gives 3600 × 1.5 / 12 = 450.
    /// </summary>
    public decimal OsnovniOdbitak { get; set; } = 3600m;
    public decimal Faktor { get; set; } = 1m;
    public int BrojDjece { get; set; }
    public decimal FaktorDjeca { get; set; }
    public int BrojUzdrzavanih { get; set; }
    public decimal FaktorUzdrzavani { get; set; }
    public DateTime DatumOd { get; set; } = DateTime.Today;
    public DateTime? DatumDo { get; set; }
    public string Napomena { get; set; } = "";
}

/// <summary>Mjesečni obračun plata firme (dbo.PlateObracuni). Status: Radna ili Zaključan.</summary>
public sealed class PayrollCalculation
{
    public int ID { get; set; }
    public int FirmaID { get; set; }
    public int Godina { get; set; }
    public int Mjesec { get; set; }
    /// <summary>
    /// The month is zero-padded, so month 3 shows as "03/" followed by the year.
    /// </summary>
    public string Period => $"{Mjesec:00}/{Godina}";
    /// <summary>
    /// The DateTime constructor throws if Mjesec is outside 1..12 or Godina is out of range.
    /// </summary>
    public DateTime DatumOd => new(Godina, Mjesec, 1);
    /// <summary>
    /// Adding one month and subtracting one day gives the true last day of any month, including
    /// February in leap years.
    /// </summary>
    public DateTime DatumDo => DatumOd.AddMonths(1).AddDays(-1);
    public string Status { get; set; } = "Radna";
    public int FondSatiMjeseca { get; set; } = 174;
    public DateTime DatumObracuna { get; set; }
    public DateTime? DatumIsplate { get; set; }
    public DateTime? DatumZakljucavanja { get; set; }
    public int? BrNal { get; set; }
}

/// <summary>Stavka obračuna za jednog radnika (dbo.PlateObracunStavke) sa dodacima/naknadama i obustavama.</summary>
public sealed class PayrollCalculationItem
{
    public int ID { get; set; }
    public int ObracunID { get; set; }
    public int RadnikID { get; set; }
    public string Radnik { get; set; } = "";
    public string Opcina { get; set; } = "";
    public string TipObracuna { get; set; } = "Mjesecni";
    public decimal? SatnicaBruto { get; set; }
    public decimal RedovniSati { get; set; }
    public decimal PrekovremeniSati { get; set; }
    public decimal NocniSati { get; set; }
    public decimal PraznikSati { get; set; }
    public decimal GodisnjiSati { get; set; }
    public decimal BolovanjePoslSati { get; set; }
    public decimal DodaciUkupno { get; set; }
    public decimal SatiRad { get; set; }
    public decimal BrutoPlataBaza { get; set; }
    public decimal MinuliRadProc { get; set; }
    public decimal MinuliRadIznos { get; set; }
    public decimal Bruto { get; set; }
    public decimal PIOradnik { get; set; }
    public decimal ZdravstvoRadnik { get; set; }
    public decimal NezaposlenostRadnik { get; set; }
    public decimal DoprinosiRadnik { get; set; }
    public decimal LicniOdbitak { get; set; }
    public decimal PoreznaOsnovica { get; set; }
    public decimal Porez { get; set; }
    public decimal Neto { get; set; }
    public decimal PIOPoslodavac { get; set; }
    public decimal ZdravstvoPoslodavac { get; set; }
    public decimal NezaposlenostPoslodavac { get; set; }
    public decimal DoprinosiPoslodavac { get; set; }
    public decimal UkupniTrosak { get; set; }
    public List<PayrollIncomeItem> Prihodi { get; set; } = new();
    public List<PayrollDeduction> Obustave { get; set; } = new();
    /// <summary>Naknade koje ne ulaze u bruto (topli obrok, prevoz, ...): isplaćuju se uz neto.</summary>
    public decimal NaknadeVanBruto => Prihodi.Where(p => !p.UlaziUBruto).Sum(p => p.Iznos);
    /// <summary>
    /// Each deduction in the list is added, with no cap applied here.
    /// </summary>
    public decimal ObustaveUkupno => Obustave.Sum(o => o.Iznos);
    /// <summary>
    /// NetoZaIsplatu is Neto plus the allowances outside gross, minus deductions. For example, Neto
    /// 1000 plus a meal allowance of 200 minus a deduction of 150 gives 1050. Incomes marked
    /// UlaziUBruto are not added here.
    /// </summary>
    public decimal NetoZaIsplatu => Neto + NaknadeVanBruto - ObustaveUkupno;
}

/// <summary>Vrsta prihoda (dbo.PlateVrstePrihoda).</summary>
public sealed class PayrollIncomeType
{
    public int ID { get; set; }
    public string Sifra { get; set; } = "";
    public string Naziv { get; set; } = "";
    public bool Oporezivo { get; set; }
    public bool UlaziUBruto { get; set; }
    /// <summary>
    /// The coefficient defaults to 1 and the burden code to "F".
    /// </summary>
    public decimal Koeficijent { get; set; } = 1m;
    public string Teret { get; set; } = "F";
    public bool UlaziUOsnovicuDoprinosa { get; set; }
    public bool UlaziUMinuliRad { get; set; }
    public bool UlaziUFondSati { get; set; }
}

/// <summary>Dodatak ili naknada u stavci obračuna (dbo.PlateObracunStavkePrihodi).</summary>
public sealed class PayrollIncomeItem
{
    public int ID { get; set; }
    public int ObracunStavkaID { get; set; }
    public int VrstaPrihodaID { get; set; }
    public string Naziv { get; set; } = "";
    public decimal Iznos { get; set; }
    public string Opis { get; set; } = "";
    public bool Oporezivo { get; set; }
    public bool UlaziUBruto { get; set; }
}

/// <summary>Vrsta obustave (dbo.PlateObustavVrste); manji prioritet ide prvi.</summary>
public sealed class PayrollDeductionType
{
    public int ID { get; set; }
    public string Naziv { get; set; } = "";
    public string Sifra { get; set; } = "";
    public string KontoPOT { get; set; } = "";
    /// <summary>
    /// Without an explicit priority a deduction type gets 100, and MaxProcenatNeto stays null when
    /// no limit is set.
    /// </summary>
    public int Prioritet { get; set; } = 100;
    public decimal? MaxProcenatNeto { get; set; }
}

/// <summary>Obustava: mjesečna obustava radnika (dbo.PlateRadnikObustave) ili obustava u obračunu (dbo.PlateObracunObustave).</summary>
public sealed class PayrollDeduction
{
    public int ID { get; set; }
    public int VrstaID { get; set; }
    public string VrstaNaziv { get; set; } = "";
    public string Naziv { get; set; } = "";
    public decimal Iznos { get; set; }
    public string Primatelj { get; set; } = "";
    public string BrojRacuna { get; set; } = "";
    public string Napomena { get; set; } = "";
    public DateTime DatumOd { get; set; } = DateTime.Today;
    public DateTime? DatumDo { get; set; }
    /// <summary>
    /// A new worker deduction starts active from today with no end date.
    /// </summary>
    public bool Aktivan { get; set; } = true;
}

/// <summary>Stopa doprinosa (dbo.PlateDoprinosi); Tip: Radnik ili Poslodavac.</summary>
public sealed class PayrollRate
{
    public int ID { get; set; }
    public int EntitetID { get; set; }
    public string Naziv { get; set; } = "";
    public decimal Procenat { get; set; }
    public string Tip { get; set; } = "";
}

/// <summary>Minuli rad firme (dbo.PlateFirma).</summary>
public sealed class PayrollSettings
{
    /// <summary>
    /// The defaults are a rate of 0.4 with automatic calculation switched on.
    /// </summary>
    public decimal MinuliRadStopaGodisnje { get; set; } = 0.4m;
    public bool AutomatskiMinuliRad { get; set; } = true;
}

/// <summary>Podaci poslodavca za MIP-1023 i GIP-1022 (dbo.PlateFirma).</summary>
public sealed class PayrollTaxReportSettings
{
    public string JIB { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string SifraDjelatnosti { get; set; } = "";
}

/// <summary>Konta knjiženja plata u GK po vrsti (dbo.PlateKontaGK).</summary>
public sealed class PayrollPostingAccount
{
    public string Vrsta { get; set; } = "";
    public string KontoMD { get; set; } = "";
    public string KontoPOT { get; set; } = "";
}

/// <summary>Red pregleda naloga plata prije knjiženja u GK.</summary>
public sealed class PayrollPostingPreviewRow
{
    public int Rbr { get; set; }
    public string Konto { get; set; } = "";
    public string Opis { get; set; } = "";
    public decimal Duguje { get; set; }
    public decimal Potrazuje { get; set; }
}

/// <summary>Virman / nalog za plaćanje obračuna (dbo.PlateVirmani). Status: Nova ili Plaćeno.</summary>
public sealed class PayrollVirman
{
    public int ID { get; set; }
    public int FirmaID { get; set; }
    public int ObracunID { get; set; }
    public string TipUplate { get; set; } = "";
    public int RedBr { get; set; }
    public string Platilac { get; set; } = "";
    public string BrojRacunaPlatilac { get; set; } = "";
    public string Primatelj { get; set; } = "";
    public string BrojRacunaPrimatelj { get; set; } = "";
    public string SvrhaDoznake { get; set; } = "";
    public string PozivNaBroj { get; set; } = "";
    public decimal Iznos { get; set; }
    public DateTime? DatumUplate { get; set; }
    /// <summary>
    /// A new payment order starts with status "Nova" and no payment date.
    /// </summary>
    public string Status { get; set; } = "Nova";
    public string Napomena { get; set; } = "";
}

/// <summary>Rezultat kalkulatora plate (od bruto osnovice do neta i troška poslodavca).</summary>
public sealed class PayrollCalculatorResult
{
    /// <summary>
    /// These properties only hold results; nothing in this class computes or checks them.
    /// </summary>
    public decimal BrutoBaza { get; set; }
    public decimal MinuliRadIznos { get; set; }
    public decimal Bruto { get; set; }
    public decimal DoprinosiRadnik { get; set; }
    public decimal PoreznaOsnovica { get; set; }
    public decimal Porez { get; set; }
    public decimal Neto { get; set; }
    public decimal DoprinosiPoslodavac { get; set; }
    public decimal UkupniTrosak { get; set; }
}

/// <summary>Podaci firme na izvještajima plata (dbo.Podesenja firme i HKCU ...\Finans\Stampa).</summary>
public sealed class PayrollCompanyPrintInfo
{
    /// <summary>
    /// Every field starts empty, so missing company data prints as blank rather than null.
    /// </summary>
    public string Naziv { get; set; } = "";
    public string Adresa { get; set; } = "";
    public string Mjesto { get; set; } = "";
    public string JIB { get; set; } = "";
    public string PDV { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string OdgovornoLice { get; set; } = "";
    public string BrojRacuna { get; set; } = "";
}
