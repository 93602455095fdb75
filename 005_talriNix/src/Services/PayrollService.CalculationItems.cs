/*
 * Computes, stores and reads back per-worker payroll calculation lines. LoadPayrollSettings and
 * AutoMinuliAsync read firm settings and a worker's years of service on the caller's connection
 * and transaction. Calculate turns a contract, two contribution rate lists, a tax rate and a
 * seniority percentage into one PayrollCalculationItem without touching the database, and
 * InsertItem writes that item in the caller's transaction. GetCalculationItemsAsync reads saved
 * items for one calculation and attaches each item's income lines and deductions, and
 * GetIncomeTypesAsync lists active income types. The static helpers use a connection the caller
 * has opened, while the public methods open their own.
 */
using talriNix.Data;
using talriNix.Models;
using Microsoft.Data.SqlClient;
using System.Text;

namespace talriNix.Services
{
    public sealed partial class PayrollService
    {
        /// <summary>
        /// Reads the firm's seniority rate per year and its automatic-seniority flag, with ISNULL
        /// supplying 0.4 and 1 for NULL columns; if the firm has no row at all, the settings object
        /// keeps its own defaults.
        /// </summary>
        private static async Task<PayrollSettings> LoadPayrollSettings(SqlConnection cn, SqlTransaction tr, int fid)
        {
            await using var c = new SqlCommand(
                "SELECT ISNULL(MinuliRadStopaGodisnje,0.4),ISNULL(MinuliRadAutomatski,1) FROM dbo.PlateFirma WHERE FirmaID=@f",
                cn,
                tr);
            c.Parameters.AddWithValue("@f", fid);

            await using var r = await c.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                return new PayrollSettings();

            return new PayrollSettings
            {
                MinuliRadStopaGodisnje = Convert.ToDecimal(r.GetValue(0)),
                AutomatskiMinuliRad = Convert.ToBoolean(r.GetValue(1))
            };
        }

        /// <summary>
        /// Returns a seniority percentage: whole years of prior plus in-firm service times the
        /// yearly rate. Prior service becomes days as years×365 + months×(365/12) + days. For
        /// example, 2 years 6 months gives 730 + 182.5 = 912.5 days; adding a contract running
        /// 2020-01-01 to 2020-12-31 (366 days) gives 1278.5 / 365 ≈ 3.5, floored to 3, and at rate
        /// 0.4 the result is 1.200.
        /// </summary>
        private static async Task<decimal> AutoMinuliAsync(SqlConnection cn, SqlTransaction tr, PayrollWorker w, DateTime datum, decimal stopa)
        {
            decimal ranijiDani = w.RanijiStazGodina * 365m + w.RanijiStazMjeseci * 30.416666666666666666666666667m + w.RanijiStazDana;
            decimal daniUFirmi = 0m;

            // Only contracts starting on or before the calculation date count; ordering by start
            // date makes no difference to the sum.
            await using var c = new SqlCommand(
                "SELECT DatumOd,DatumDo FROM dbo.PlateUgovori WHERE RadnikID=@r AND DatumOd<=@d ORDER BY DatumOd",
                cn,
                tr);
            c.Parameters.AddWithValue("@r", w.ID);
            c.Parameters.AddWithValue("@d", datum.Date);

            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var od = Convert.ToDateTime(r["DatumOd"]).Date;
                // A contract with no end date is treated as running up to the calculation date.
                var @do = r["DatumDo"] is DBNull ? datum.Date : Convert.ToDateTime(r["DatumDo"]).Date;

                if (@do > datum.Date)
                    @do = datum.Date;

                // Day counts are inclusive of both ends, so a contract that starts and ends on the
                // same day adds 1. A contract whose clipped end falls before its start adds
                // nothing.
                if (@do >= od)
                    daniUFirmi += (decimal)(@do - od).TotalDays + 1m;
            }

            int godine = (int)Math.Floor((ranijiDani + daniUFirmi) / 365m);

            // Negative year counts, possible only if the prior-service inputs are negative, are
            // raised to zero before multiplying by the rate.
            return Math.Round(Math.Max(0, godine) * stopa, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Builds one calculation line. The base gross comes from the contract type, and seniority
        /// is added on top to give bruto2. Worker and employer contributions, the tax base, tax and
        /// neto are all derived from bruto2. The licniOdbitak deduction lowers only the tax base,
        /// not neto directly.
        /// </summary>
        private static PayrollCalculationItem Calculate(
            int oid,
            PayrollWorker w,
            PayrollContract u,
            List<decimal> dr,
            List<decimal> dp,
            decimal tax,
            int fund,
            DateTime datumObracuna,
            decimal mr,
            decimal licniOdbitak)
        {
            decimal bruto;
            decimal sat = u.BrojSati;
            decimal? satnica = u.SatnicaBruto;

            // Hourly and daily contracts use their rate only when it is set. Any other type, or a
            // missing rate, falls back to the monthly gross, with hours set to the fund and the
            // hourly rate derived as gross / fund (null when the fund is 0).
            if (u.TipObracuna == "Satni" && u.SatnicaBruto.HasValue)
                bruto = Z(u.SatnicaBruto.Value * sat);
            else if (u.TipObracuna == "Dnevni" && u.DnevnicaBruto.HasValue)
                bruto = Z(u.DnevnicaBruto.Value * u.BrojDana);
            else
            {
                bruto = u.PlataBruto;
                sat = fund;
                satnica = fund > 0 ? Z(u.PlataBruto / fund) : null;
            }

            var minuliIznos = Z(bruto * mr / 100m);
            var bruto2 = bruto + minuliIznos;

            // The first three entries of each rate list are broken out by position through At; the
            // contribution totals below sum every entry in the list.
            var pioR = Z(bruto2 * At(dr, 0) / 100m);
            var zdrR = Z(bruto2 * At(dr, 1) / 100m);
            var nezR = Z(bruto2 * At(dr, 2) / 100m);

            var doprR = dr.Sum(x => Z(bruto2 * x / 100m));

            // The tax base cannot go below zero. For example, bruto2 1000, worker rates summing to
            // 31 and a deduction of 300 give 1000 − 310 − 300 = 390; at tax 10 the tax before Z is
            // 39, so neto is 1000 − 310 − Z(39).
            var osn = Math.Max(0m, bruto2 - doprR - licniOdbitak);
            var porez = Z(osn * tax / 100m);
            var neto = bruto2 - doprR - porez;

            var pioP = Z(bruto2 * At(dp, 0) / 100m);
            var zdP = Z(bruto2 * At(dp, 1) / 100m);
            var nezP = Z(bruto2 * At(dp, 2) / 100m);

            var doP = dp.Sum(x => Z(bruto2 * x / 100m));

            // RedovniSati and SatiRad both receive the same hour count. Total employer cost is
            // bruto2 plus employer contributions only.
            return new PayrollCalculationItem
            {
                ObracunID = oid,
                RadnikID = w.ID,
                Radnik = w.ImePrezime,
                TipObracuna = u.TipObracuna,
                SatnicaBruto = satnica,
                RedovniSati = sat,
                SatiRad = sat,
                BrutoPlataBaza = bruto,
                MinuliRadProc = mr,
                MinuliRadIznos = minuliIznos,
                Bruto = bruto2,
                PIOradnik = pioR,
                ZdravstvoRadnik = zdrR,
                NezaposlenostRadnik = nezR,
                DoprinosiRadnik = doprR,
                LicniOdbitak = licniOdbitak,
                PoreznaOsnovica = osn,
                Porez = porez,
                Neto = neto,
                PIOPoslodavac = pioP,
                ZdravstvoPoslodavac = zdP,
                NezaposlenostPoslodavac = nezP,
                DoprinosiPoslodavac = doP,
                UkupniTrosak = bruto2 + doP
            };
        }

        /// <summary>
        /// Inserts one line within the caller's transaction. The overtime, night, holiday,
        /// annual-leave, sick-leave and allowance columns are always written as literal zeros,
        /// whatever the item holds.
        /// </summary>
        private static async Task InsertItem(SqlConnection cn, SqlTransaction tr, PayrollCalculationItem x)
        {
            await using var c = new SqlCommand(
                "INSERT dbo.PlateObracunStavke" +
                "(ObracunID,RadnikID,TipObracuna,SatnicaBruto,RedovniSati,PrekovremeniSati,NocniSati,PraznikSati,GodisnjiSati,BolovanjePoslSati,DodaciUkupno,SatiRad,BrutoPlataBaza,MinuliRadProc,MinuliRadIznos,Bruto," +
                "PIOradnik,ZdravstvoRadnik,NezaposlenostRadnik,DoprinosiRadnik,LicniOdbitak,PoreznaOsnovica,Porez,Neto," +
                "PIOPoslodavac,ZdravstvoPoslodavac,NezaposlenostPoslodavac,DoprinosiPoslodavac,UkupniTrosak) VALUES" +
                "(@o,@r,@to,@sb,@rs,0,0,0,0,0,0,@s,@bb,@mr,@mi,@b,@pr,@zr,@nr,@dr,@lo,@po,@p,@n,@pp,@zp,@np,@dp,@ut)",
                cn,
                tr);

            // Each row pairs a parameter name with its value and must match a placeholder in the
            // SQL above. A null hourly rate is sent as DBNull.
            var pairs = new object[,]
            {
                { "@o", x.ObracunID },
                { "@r", x.RadnikID },
                { "@to", x.TipObracuna },
                { "@sb", (object?)x.SatnicaBruto ?? DBNull.Value },
                { "@rs", x.RedovniSati },
                { "@s", x.SatiRad },
                { "@bb", x.BrutoPlataBaza },
                { "@mr", x.MinuliRadProc },
                { "@mi", x.MinuliRadIznos },
                { "@b", x.Bruto },
                { "@pr", x.PIOradnik },
                { "@zr", x.ZdravstvoRadnik },
                { "@nr", x.NezaposlenostRadnik },
                { "@dr", x.DoprinosiRadnik },
                { "@lo", x.LicniOdbitak },
                { "@po", x.PoreznaOsnovica },
                { "@p", x.Porez },
                { "@n", x.Neto },
                { "@pp", x.PIOPoslodavac },
                { "@zp", x.ZdravstvoPoslodavac },
                { "@np", x.NezaposlenostPoslodavac },
                { "@dp", x.DoprinosiPoslodavac },
                { "@ut", x.UkupniTrosak }
            };

            for (int i = 0; i < pairs.GetLength(0); i++)
            {
                c.Parameters.AddWithValue((string)pairs[i, 0], pairs[i, 1]);
            }

            await c.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Loads all saved lines for one calculation, sorted by worker surname then first name. The
        /// worker's display name is built in SQL as surname, a space and first name.
        /// </summary>
        public async Task<List<PayrollCalculationItem>> GetCalculationItemsAsync(int oid)
        {
            await EnsureReadyAsync();

            var list = new List<PayrollCalculationItem>();

            await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
            await cn.OpenAsync();

            await using (var c = new SqlCommand(
                "SELECT s.*,r.Prezime+' '+r.Ime Radnik,r.Opcina FROM dbo.PlateObracunStavke s JOIN dbo.PlateRadnici r ON r.ID=s.RadnikID WHERE ObracunID=@o ORDER BY r.Prezime,r.Ime",
                cn))
            {
                c.Parameters.AddWithValue("@o", oid);

                await using var r = await c.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(new PayrollCalculationItem
                    {
                        ID = Convert.ToInt32(r["ID"]),
                        ObracunID = oid,
                        RadnikID = Convert.ToInt32(r["RadnikID"]),
                        Radnik = r["Radnik"].ToString() ?? "",
                        Opcina = r["Opcina"] == DBNull.Value ? "" : r["Opcina"].ToString() ?? "",
                        TipObracuna = r["TipObracuna"] != DBNull.Value ? r["TipObracuna"].ToString() ?? "Mjesecni" : "Mjesecni",
                        SatnicaBruto = r["SatnicaBruto"] != DBNull.Value ? Convert.ToDecimal(r["SatnicaBruto"]) : null,
                        RedovniSati = Convert.ToDecimal(r["RedovniSati"]),
                        PrekovremeniSati = Convert.ToDecimal(r["PrekovremeniSati"]),
                        NocniSati = Convert.ToDecimal(r["NocniSati"]),
                        PraznikSati = Convert.ToDecimal(r["PraznikSati"]),
                        GodisnjiSati = Convert.ToDecimal(r["GodisnjiSati"]),
                        BolovanjePoslSati = Convert.ToDecimal(r["BolovanjePoslSati"]),
                        DodaciUkupno = Convert.ToDecimal(r["DodaciUkupno"]),
                        SatiRad = Convert.ToDecimal(r["SatiRad"]),
                        BrutoPlataBaza = Convert.ToDecimal(r["BrutoPlataBaza"]),
                        MinuliRadProc = Convert.ToDecimal(r["MinuliRadProc"]),
                        MinuliRadIznos = Convert.ToDecimal(r["MinuliRadIznos"]),
                        Bruto = Convert.ToDecimal(r["Bruto"]),
                        PIOradnik = Convert.ToDecimal(r["PIOradnik"]),
                        ZdravstvoRadnik = Convert.ToDecimal(r["ZdravstvoRadnik"]),
                        NezaposlenostRadnik = Convert.ToDecimal(r["NezaposlenostRadnik"]),
                        DoprinosiRadnik = Convert.ToDecimal(r["DoprinosiRadnik"]),
                        LicniOdbitak = Convert.ToDecimal(r["LicniOdbitak"]),
                        PoreznaOsnovica = Convert.ToDecimal(r["PoreznaOsnovica"]),
                        Porez = Convert.ToDecimal(r["Porez"]),
                        Neto = Convert.ToDecimal(r["Neto"]),
                        PIOPoslodavac = Convert.ToDecimal(r["PIOPoslodavac"]),
                        ZdravstvoPoslodavac = Convert.ToDecimal(r["ZdravstvoPoslodavac"]),
                        NezaposlenostPoslodavac = Convert.ToDecimal(r["NezaposlenostPoslodavac"]),
                        DoprinosiPoslodavac = Convert.ToDecimal(r["DoprinosiPoslodavac"]),
                        UkupniTrosak = Convert.ToDecimal(r["UkupniTrosak"])
                    });
                }
            }

            // Income lines and deductions are loaded only after the reader above has been
            // disposed. A SqlConnection allows only one open reader at a time unless MARS is
            // enabled. This loop issues two further queries per line.
            foreach (var x in list)
            {
                x.Prihodi = await GetIncomeItemsAsync(cn, x.ID);
                x.Obustave = await GetCalculationDeductionsAsync(cn, x.ID);
            }

            return list;
        }

        /// <summary>
        /// Lists only active income types, with types that enter gross first and then sorted by
        /// name. ISNULL supplies defaults: an empty code, coefficient 1, Teret 'F', and true for
        /// the three inclusion flags. Naziv, Oporezivo and UlaziUBruto are read with typed getters
        /// and no ISNULL, so those columns must not be NULL.
        /// </summary>
        public async Task<List<PayrollIncomeType>> GetIncomeTypesAsync()
        {
            await EnsureReadyAsync();

            var list = new List<PayrollIncomeType>();

            await using var cn = DbConnectionFactory.Create(AppSession.Config, PayrollDatabase);
            await cn.OpenAsync();

            await using var c = new SqlCommand(
                "SELECT ID,ISNULL(Sifra,''),Naziv,Oporezivo,UlaziUBruto,ISNULL(Koeficijent,1),ISNULL(Teret,'F'),ISNULL(UlaziUOsnovicuDoprinosa,1),ISNULL(UlaziUMinuliRad,1),ISNULL(UlaziUFondSati,1) FROM dbo.PlateVrstePrihoda WHERE Aktivan=1 ORDER BY UlaziUBruto DESC,Naziv",
                cn);

            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new PayrollIncomeType
                {
                    ID = r.GetInt32(0),
                    Sifra = r.GetString(1),
                    Naziv = r.GetString(2),
                    Oporezivo = r.GetBoolean(3),
                    UlaziUBruto = r.GetBoolean(4),
                    Koeficijent = r.GetDecimal(5),
                    Teret = r.GetString(6),
                    UlaziUOsnovicuDoprinosa = r.GetBoolean(7),
                    UlaziUMinuliRad = r.GetBoolean(8),
                    UlaziUFondSati = r.GetBoolean(9)
                });
            }

            return list;
        }

        /// <summary>
        /// Reads one line's income entries on the caller's connection, with no transaction. Each
        /// entry takes its name and its taxable and enters-gross flags from its income type. The
        /// ordering matches GetIncomeTypesAsync, and a NULL description becomes an empty string.
        /// </summary>
        private static async Task<List<PayrollIncomeItem>> GetIncomeItemsAsync(SqlConnection cn, int itemId)
        {
            var list = new List<PayrollIncomeItem>();

            await using var c = new SqlCommand(
                "SELECT p.ID,p.ObracunStavkaID,p.VrstaPrihodaID,v.Naziv,p.Iznos,ISNULL(p.Opis,''),v.Oporezivo,v.UlaziUBruto FROM dbo.PlateObracunStavkePrihodi p JOIN dbo.PlateVrstePrihoda v ON v.ID=p.VrstaPrihodaID WHERE p.ObracunStavkaID=@s ORDER BY v.UlaziUBruto DESC,v.Naziv",
                cn);

            c.Parameters.AddWithValue("@s", itemId);

            await using var r = await c.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new PayrollIncomeItem
                {
                    ID = r.GetInt32(0),
                    ObracunStavkaID = r.GetInt32(1),
                    VrstaPrihodaID = r.GetInt32(2),
                    Naziv = r.GetString(3),
                    Iznos = r.GetDecimal(4),
                    Opis = r.GetString(5),
                    Oporezivo = r.GetBoolean(6),
                    UlaziUBruto = r.GetBoolean(7)
                });
            }

            return list;
        }
    }
}
