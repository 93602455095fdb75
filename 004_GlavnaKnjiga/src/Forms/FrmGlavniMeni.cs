/*
 * Builds the main MDI window of the general-ledger module and routes every menu entry, navigation
 * button and dashboard card to a child form. Layout has a menu strip, a white header with a
 * connection-status label, a dark left navigation column and a status strip, and the home
 * dashboard panel fills the space between them. OtvoriFormu<T> and OtvoriKufKif hide the home
 * panel and either reuse an open child of the requested type or create a maximized one.
 * Child_FormClosed shows the home panel again once no child remains. Session data from
 * ErpModuleSession.Current fills the header, status strip, user card and active-database labels at
 * construction, and TestKonekcije then rewrites the header status text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorneRia.Helpers;
using NorneRia.Services;

namespace NorneRia.Forms
{
    /// Glavni MDI meni modula Glavna knjiga / Finansije.
    /// Otvara se iz talriNix satelitskog programa preko token launchera.
    public class FrmGlavniMeni : Form
    {
        /// <summary>
        /// pnlHome is not docked; RasporediGlavniSadrzaj positions it by hand in the area left free
        /// by the docked bars, and it is hidden while any child form is showing.
        /// </summary>
        private Panel pnlNav, pnlHeader, pnlHome;
        private Panel pnlUserCard;
        private MenuStrip menuStrip;
        private StatusStrip statusStrip;
        /// <summary>
        /// The four status labels all use Spring, so they share the strip width;
        /// PopuniKontekstSesije sets their text.
        /// </summary>
        private ToolStripStatusLabel statusFirma, statusGodina, statusBaza, statusKorisnik;
        /// <summary>
        /// Created in KreirajHeader and later overwritten by TestKonekcije and the constructor, so
        /// it stays null only if header creation has not yet run.
        /// </summary>
        private Label lblKonekcija;
        /// <summary>
        /// Vertical cursor for the next navigation element. DodajNavGrupa advances it by 25 and
        /// DodajNavBtn by 38, and the user-card resize handler uses its final value as the highest
        /// position the card may take.
        /// </summary>
        private int _navY = 8;
        /// <summary>
        /// Shared palette: navigation background, page background, main text and muted text colours
        /// reused by the header, navigation and dashboard builders.
        /// </summary>
        private readonly Color _navBg = Color.FromArgb(15, 29, 52);
        private readonly Color _pageBg = Color.FromArgb(244, 247, 251);
        private readonly Color _text = Color.FromArgb(15, 23, 42);
        private readonly Color _muted = Color.FromArgb(100, 116, 139);

        public FrmGlavniMeni()
        {
            // Must run first, because the steps below write to lblKonekcija, which only exists
            // after the header has been built.
            InicijalizirajKomponente();
            // Icon and connection errors are swallowed so the window still opens without them.
            try { AppHelper.PostaviIkonu(this); } catch { }
            // Replaces the "Provjera SQL konekcije..." placeholder with a green OK line or a red
            // failure line.
            try { TestKonekcije(); } catch { }
            try
            {
                // A non-empty registry note is appended after the connection text. If
                // TestKonekcije threw, the note is appended to the placeholder text instead.
                string reg = AppHelper.CitajRegLog();
                if (!string.IsNullOrEmpty(reg))
                {
                    if (lblKonekcija != null)
                    {
                        // Example: "● SQL OK   •   BAZA" becomes "● SQL OK   •   BAZA   ·
                        // <note>". Trim only strips whitespace at the outer ends.
                        lblKonekcija.Text = (lblKonekcija.Text + "   ·   " + reg).Trim();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates every control in a fixed order. Header, navigation and home panel must exist
        /// before PopuniKontekstSesije, which finds its target labels by field or by control name.
        /// </summary>
        private void InicijalizirajKomponente()
        {
            Text = "talriNix • Glavna knjiga";
            Size = new Size(1560, 900);
            MinimumSize = new Size(1180, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // As an MDI container the form gets its own client area where child forms appear; the
            // home panel is placed over that area and hidden when a child opens.
            IsMdiContainer = true;
            Font = new Font("Segoe UI", 9F);
            BackColor = _pageBg;

            menuStrip = KreirajMenu();
            Controls.Add(menuStrip);
            // Registers the strip as the form's main menu so MDI children's menus merge into it.
            MainMenuStrip = menuStrip;

            pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 88,
                BackColor = Color.White,
                Padding = new Padding(20, 8, 18, 6)
            };
            Controls.Add(pnlHeader);
            // Called after pnlHeader exists because KreirajHeader adds its controls into that
            // panel.
            KreirajHeader();

            pnlNav = new Panel
            {
                Dock = DockStyle.Left,
                Width = 198,
                BackColor = _navBg,
                Padding = new Padding(0, 8, 0, 0)
            };
            Controls.Add(pnlNav);
            // Called after pnlNav exists; fills it with the brand block, groups, buttons and the
            // user card.
            KreirajNavigaciju();

            statusStrip = new StatusStrip
            {
                SizingGrip = false,
                BackColor = Color.FromArgb(235, 241, 248),
                Dock = DockStyle.Bottom
            };
            statusFirma = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            statusGodina = new ToolStripStatusLabel { Spring = true };
            statusBaza = new ToolStripStatusLabel { Spring = true };
            statusKorisnik = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleRight };
            statusStrip.Items.AddRange(new ToolStripItem[] { statusFirma, statusGodina, statusBaza, statusKorisnik });
            Controls.Add(statusStrip);

            pnlHome = new Panel
            {
                Dock = DockStyle.None,
                BackColor = _pageBg,
                AutoScroll = true,
                Padding = new Padding(18, 14, 18, 18)
            };
            Controls.Add(pnlHome);
            // Builds the dashboard inside pnlHome, including the named labels lblActiveDb and
            // lblActiveMeta.
            KreirajHomeDashboard();

            // Runs after all builders so the user card and active-database labels it looks up
            // already exist.
            PopuniKontekstSesije();

            // This sequence sets the final z-order, with the status strip in front and the home
            // panel behind the bars. WinForms uses z-order to decide how docked controls share the
            // edges, so changing it changes which bar claims the corners.
            pnlHome.BringToFront();
            pnlNav.BringToFront();
            pnlHeader.BringToFront();
            menuStrip.BringToFront();
            statusStrip.BringToFront();
            // Docked bars only get their final bounds after layout, so the home panel is
            // recomputed on every resize, once when the form is first shown, and once immediately
            // to give it an initial size.
            Resize += delegate { RasporediGlavniSadrzaj(); };
            Shown += delegate { RasporediGlavniSadrzaj(); };
            RasporediGlavniSadrzaj();
        }

        /// <summary>
        /// Fits pnlHome between the navigation column on the left, the lower of menu strip and
        /// header on top, and the status strip at the bottom. Example: nav right 198, header bottom
        /// 112, client 1544×861, status top 839 → bounds (198, 112, 1346, 727).
        /// </summary>
        private void RasporediGlavniSadrzaj()
        {
            // Returns without changes if any of the panels it measures has not been created yet.
            if (pnlHome == null || pnlNav == null || pnlHeader == null || statusStrip == null) return;
            int klijentX = pnlNav.Right;
            // Takes the larger bottom edge so the panel starts below whichever top bar ends lower.
            int klijentY = Math.Max(menuStrip == null ? 0 : menuStrip.Bottom, pnlHeader.Bottom);
            int sirina = ClientSize.Width;
            // Before the first layout the strip's Top can still be 0, so the bottom edge is then
            // derived from the client height minus the strip height.
            int donjaY = statusStrip.Top > 0 ? statusStrip.Top : ClientSize.Height - statusStrip.Height;
            // Clamped at zero so a window narrower or shorter than the bars never produces
            // negative bounds.
            int sirinaKlijenta = Math.Max(0, sirina - klijentX);
            int visinaKlijenta = Math.Max(0, donjaY - klijentY);
            pnlHome.SetBounds(klijentX, klijentY, sirinaKlijenta, visinaKlijenta);
        }

        /// <summary>
        /// Each item's click handler captures one call; most call OtvoriFormu&lt;T&gt;, which
        /// enforces one open instance per form type.
        /// </summary>
        private MenuStrip KreirajMenu()
        {
            MenuStrip menu = new MenuStrip();
            menu.BackColor = Color.FromArgb(248, 250, 252);
            menu.RenderMode = ToolStripRenderMode.System;
            menu.Padding = new Padding(5, 2, 0, 2);

            ToolStripMenuItem mFinansije = new ToolStripMenuItem("Unos");
            ToolStripMenuItem mPlatni = new ToolStripMenuItem("Platni promet");
            ToolStripMenuItem mIzvjestaji = new ToolStripMenuItem("Izvještaji");
            ToolStripMenuItem mFina = new ToolStripMenuItem("FINA / Godina");
            ToolStripMenuItem mAlati = new ToolStripMenuItem("Alati");
            ToolStripMenuItem mProzor = new ToolStripMenuItem("Prozor");
            ToolStripMenuItem mPomoc = new ToolStripMenuItem("Pomoć");

            // The menu and the navigation column open many of the same forms, so a form reached
            // from either place is the same single instance.
            mFinansije.DropDownItems.Add("Knjižni nalozi", null, delegate { OtvoriFormu<FrmPregledKnjizenja>(); });
            mFinansije.DropDownItems.Add("Novi knjižni nalog (GRID)", null, delegate { OtvoriFormu<FrmKnjizenjeNalogaGrid>(); });
            mFinansije.DropDownItems.Add(new ToolStripSeparator());
            mFinansije.DropDownItems.Add("Šifarnik komitenata", null, delegate { OtvoriFormu<FrmKomitenti>(); });
            mFinansije.DropDownItems.Add("Kontni plan", null, delegate { OtvoriFormu<FrmKonta>(); });
            mFinansije.DropDownItems.Add("Tipovi analitike", null, delegate { OtvoriFormu<FrmTipKomitenta>(); });
            mFinansije.DropDownItems.Add("Automatsko knjiženje robnih dokumenata", null, delegate { OtvoriFormu<FrmAutomatskoKnjizenje>(); });
            mPlatni.DropDownItems.Add("Platni promet (MT940/CSV)", null, delegate { OtvoriFormu<FrmPlatniPromet>(); });
            mPlatni.DropDownItems.Add("Kompenzacije i cesije", null, delegate { OtvoriFormu<FrmKompenzacije>(); });
            mPlatni.DropDownItems.Add("Pregled komp/ces (štampa)", null, delegate { OtvoriFormu<FrmKompenzacijePregled>(); });

            mIzvjestaji.DropDownItems.Add("Dashboard", null, delegate { OtvoriFormu<FrmPregledPoslovanja>(); });
            mIzvjestaji.DropDownItems.Add("Izvještaji GK", null, delegate { OtvoriFormu<FrmIzvjestaji>(); });
            mIzvjestaji.DropDownItems.Add(new ToolStripSeparator());
            mIzvjestaji.DropDownItems.Add("Bruto bilans / Zaključni list", null, delegate { OtvoriFormu<FrmBrutoBilansErp>(); });
            mIzvjestaji.DropDownItems.Add("Kartica analitike", null, delegate { OtvoriFormu<FrmKarticaAnalitikeErp>(); });
            mIzvjestaji.DropDownItems.Add("Dnevnik knjiženja", null, delegate { OtvoriFormu<FrmDnevnikKnjizenjaErp>(); });
            mIzvjestaji.DropDownItems.Add("Otvorene stavke", null, delegate { OtvoriFormu<FrmOtvoreneStavkeErp>(); });
            mIzvjestaji.DropDownItems.Add("Dospijeća", null, delegate { OtvoriFormu<FrmDospijecaErp>(); });
            mIzvjestaji.DropDownItems.Add("IOS 31.12.", null, delegate { OtvoriFormu<FrmIOS>(); });
            mIzvjestaji.DropDownItems.Add("Bilans analitike po kontima — moji pregledi", null, delegate { OtvoriFormu<FrmAnalitikaPregledi>(); });
            mIzvjestaji.DropDownItems.Add("Kontrola GK i analitika", null, delegate { OtvoriFormu<FrmKontrolaAnalitika>(); });
            mIzvjestaji.DropDownItems.Add("Bilans stanja/uspjeha", null, delegate { OtvoriFormu<FrmBilansStanjaUspjeha>(); });
            mIzvjestaji.DropDownItems.Add("Analiza poslovanja", null, delegate { OtvoriFormu<FrmAnalizaPoslovanja>(); });
            // KUF/KIF goes through its own method because its form is constructed with a
            // KufKifService argument, which the parameterless new() constraint of OtvoriFormu<T>
            // cannot supply.
            mIzvjestaji.DropDownItems.Add("KUF / KIF — e-PDV", null, delegate { OtvoriKufKif(); });
            mIzvjestaji.DropDownItems.Add("PDV-100 prijava", null, delegate { OtvoriFormu<FrmPdv100>(); });

            mFina.DropDownItems.Add("GFI-POD / FINA", null, delegate { OtvoriFormu<FrmFinaIzvjestaj>(); });
            mFina.DropDownItems.Add("Zatvaranje poslovne godine", null, delegate { OtvoriFormu<FrmZatvaranjePoslovanja>(); });

            // Dashboard settings open as a modal dialog owned by this window and are disposed when
            // it closes; the home panel stays visible because OtvoriFormu is not involved.
            mAlati.DropDownItems.Add("Dashboard postavke", null, delegate
            {
                using (FrmDashboardPostavke fr = new FrmDashboardPostavke())
                {
                    fr.ShowDialog(this);
                }
            });
            mAlati.DropDownItems.Add(new ToolStripSeparator());
            mAlati.DropDownItems.Add("Test konekcije", null, delegate { PrikaziTestKonekcije(); });
            // OtvoriSetup re-runs the connection test after the registry dialog closes, so the
            // header reflects the new settings.
            mAlati.DropDownItems.Add("Postavi Registry", null, delegate { OtvoriSetup(); });

            mProzor.DropDownItems.Add("Početna", null, delegate { PrikaziPocetnu(); });

            mPomoc.DropDownItems.Add("O programu", null, delegate { OProgramu(); });

            menu.Items.AddRange(new ToolStripItem[] { mFinansije, mPlatni, mIzvjestaji, mFina, mAlati, mProzor, mPomoc });
            return menu;
        }

        /// <summary>
        /// The title falls back to "Glavna knjiga" when there is no session or its Baza is null,
        /// and the year is appended only when positive. Example: Baza "FIRMA", BazaGodina 2024 →
        /// "FIRMA  •  2024"; BazaGodina 0 → "FIRMA".
        /// </summary>
        private void KreirajHeader()
        {
            ErpModuleSession s = ErpModuleSession.Current;
            string baza = s == null ? "Glavna knjiga" : s.Baza ?? "Glavna knjiga";
            // The year separator is part of the string, so an empty year leaves no trailing
            // bullet.
            string godina = s == null || s.BazaGodina <= 0 ? "" : "  •  " + s.BazaGodina;

            Panel identity = new Panel
            {
                Dock = DockStyle.Left,
                Width = 620,
                BackColor = Color.Transparent
            };
            Label title = new Label
            {
                Text = baza + godina,
                Left = 0,
                Top = 3,
                Width = 610,
                Height = 31,
                Font = new Font("Segoe UI", 15.0F, FontStyle.Bold),
                ForeColor = _text,
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label sub = new Label
            {
                Text = "Glavna knjiga • finansije • analitike • izvještaji",
                Left = 0,
                Top = 35,
                Width = 610,
                Height = 22,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = _muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            identity.Controls.Add(title);
            identity.Controls.Add(sub);

            // Starts with a green placeholder; TestKonekcije later replaces text and colour
            // together.
            lblKonekcija = new Label
            {
                Name = "lblKonekcija",
                Dock = DockStyle.Fill,
                Text = "Provjera SQL konekcije...",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(22, 163, 74),
                Font = new Font("Segoe UI", 8.5F),
                Padding = new Padding(0, 0, 4, 0)
            };
            // Adding the Fill label before the Left-docked identity panel puts the identity panel
            // further back in z-order. It is therefore docked first and takes its 620 pixels, and
            // the label fills what remains on the right.
            pnlHeader.Controls.Add(lblKonekcija);
            pnlHeader.Controls.Add(identity);
        }

        /// <summary>
        /// Builds the 74-pixel brand block at the top, then stacks groups and buttons downward
        /// using _navY, and finally adds a user card that is pinned toward the bottom.
        /// </summary>
        private void KreirajNavigaciju()
        {
            Panel brand = new Panel { Left = 0, Top = 0, Width = 198, Height = 74, BackColor = _navBg };
            Label app = new Label
            {
                Text = "talriNix",
                Left = 12,
                Top = 7,
                Width = 170,
                Height = 32,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 16.0F, FontStyle.Bold)
            };
            Label module = new Label
            {
                Text = "GLAVNA KNJIGA",
                Left = 13,
                Top = 39,
                Width = 170,
                Height = 20,
                ForeColor = Color.FromArgb(144, 169, 205),
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold)
            };
            brand.Controls.Add(app);
            brand.Controls.Add(module);
            pnlNav.Controls.Add(brand);
            // Starts the stacked items just below the 74-pixel brand block, leaving a 6-pixel gap.
            _navY = 80;

            DodajNavGrupa("UNOS");
            DodajNavBtn("▣  Početna", delegate { PrikaziPocetnu(); }, Color.FromArgb(37, 99, 235));
            DodajNavBtn("▤  Knjižni nalozi", delegate { OtvoriFormu<FrmPregledKnjizenja>(); }, Color.FromArgb(14, 116, 144));
            DodajNavBtn("＋  Novi nalog", delegate { OtvoriFormu<FrmKnjizenjeNalogaGrid>(); }, Color.FromArgb(14, 116, 144));
            DodajNavGrupa("PLATNI PROMET");
            DodajNavBtn("▣  Platni promet", delegate { OtvoriFormu<FrmPlatniPromet>(); }, Color.FromArgb(5, 150, 105));
            DodajNavBtn("↔  Kompenzacije", delegate { OtvoriFormu<FrmKompenzacije>(); }, Color.FromArgb(5, 150, 105));
            DodajNavGrupa("IZVJEŠTAJI");
            DodajNavBtn("▥  Dashboard", delegate { OtvoriFormu<FrmPregledPoslovanja>(); }, Color.FromArgb(124, 58, 237));
            DodajNavBtn("▤  Izvještaji GK", delegate { OtvoriFormu<FrmIzvjestaji>(); }, Color.FromArgb(124, 58, 237));
            // Sub-items indented with leading spaces pass no accent colour, so they get a
            // transparent background, regular font and the fixed dark hover colour.
            DodajNavBtn("    Bruto bilans", delegate { OtvoriFormu<FrmBrutoBilansErp>(); });
            DodajNavBtn("    Kartica analitike", delegate { OtvoriFormu<FrmKarticaAnalitikeErp>(); });
            DodajNavBtn("    Otvorene stavke", delegate { OtvoriFormu<FrmOtvoreneStavkeErp>(); });
            DodajNavBtn("    Dospijeća", delegate { OtvoriFormu<FrmDospijecaErp>(); });
            DodajNavBtn("    IOS 31.12.", delegate { OtvoriFormu<FrmIOS>(); });
            DodajNavBtn("    Moji pregledi analitika", delegate { OtvoriFormu<FrmAnalitikaPregledi>(); });
            DodajNavBtn("    Kontrola GK / analitika", delegate { OtvoriFormu<FrmKontrolaAnalitika>(); });
            DodajNavGrupa("FINA / GODINA");
            DodajNavBtn("▧  Analiza godina", delegate { OtvoriFormu<FrmAnalizaPoslovanja>(); }, Color.FromArgb(220, 38, 38));
            DodajNavBtn("▧  GFI-POD / FINA", delegate { OtvoriFormu<FrmFinaIzvjestaj>(); }, Color.FromArgb(220, 38, 38));
            DodajNavBtn("▣  Zatvaranje godine", delegate { OtvoriFormu<FrmZatvaranjePoslovanja>(); }, Color.FromArgb(220, 38, 38));

            // The initial Top comes from the form's client height. The resize handler below
            // repositions the card relative to the navigation panel itself.
            pnlUserCard = new Panel
            {
                Left = 10,
                Width = 178,
                Height = 58,
                BackColor = Color.FromArgb(25, 43, 71),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Top = Math.Max(10, ClientSize.Height - 160)
            };
            Label userInfo = new Label
            {
                Name = "lblUserCard",
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 6, 6),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0F),
                Text = "Korisnik\n..."
            };
            pnlUserCard.Controls.Add(userInfo);
            pnlNav.Controls.Add(pnlUserCard);
            // Keeps the card 10 pixels above the panel bottom but never above _navY + 8. Example:
            // after 4 groups and 17 buttons _navY is 80 + 100 + 646 = 826, so Top ≥ 834; with a
            // 1000-pixel nav height Top = 1000 − 58 − 10 = 932.
            pnlNav.Resize += delegate
            {
                pnlUserCard.Top = Math.Max(_navY + 8, pnlNav.ClientSize.Height - pnlUserCard.Height - 10);
            };
        }

        /// <summary>
        /// Clears pnlHome first so the dashboard can be rebuilt without duplicates. The root table
        /// has three rows: a 70-pixel heading, a flexible card grid and a 118-pixel status block.
        /// </summary>
        private void KreirajHomeDashboard()
        {
            pnlHome.Controls.Clear();

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoScroll = false
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));

            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty };
            Label hero = new Label
            {
                Text = "Glavna knjiga",
                Dock = DockStyle.Top,
                Height = 34,
                Font = new Font("Segoe UI", 16.0F, FontStyle.Bold),
                ForeColor = _text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Label sub = new Label
            {
                Text = "Brzi pristup unosu, analitikama, platnom prometu i izvještajima.",
                Dock = DockStyle.Top,
                Height = 26,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = _muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Both labels dock Top; hero is added last, so it is docked first and appears above
            // the subtitle.
            header.Controls.Add(sub);
            header.Controls.Add(hero);
            root.Controls.Add(header, 0, 0);

            // A 3×2 grid of equal cells. Each card docks Fill, so every card resizes with the
            // window.
            TableLayoutPanel cards = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = false
            };
            // Column percentages add up to exactly 100 so the grid has no leftover strip.
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            // The trailing two arguments are column and row, so the cards go left to right across
            // the top row and then across the bottom row.
            cards.Controls.Add(KreirajKarticu("FINANSIJSKI UNOS", "Knjižni nalozi",
                "Nalozi • konta • analitike • ručni unos", "Otvori naloge", Color.FromArgb(6, 148, 185),
                delegate { OtvoriFormu<FrmPregledKnjizenja>(); }), 0, 0);

            cards.Controls.Add(KreirajKarticu("PLATNI PROMET", "Izvodi i kompenzacije",
                "MT940 / CSV • uvoz izvoda • kompenzacije", "Otvori platni promet", Color.FromArgb(5, 150, 105),
                delegate { OtvoriFormu<FrmPlatniPromet>(); }), 1, 0);

            cards.Controls.Add(KreirajKarticu("IZVJEŠTAJI", "Finansijski izvještaji",
                "Dashboard • GK • bruto bilans • dnevnik", "Otvori izvještaje", Color.FromArgb(37, 99, 235),
                delegate { OtvoriFormu<FrmIzvjestaji>(); }), 2, 0);

            cards.Controls.Add(KreirajKarticu("ANALITIKE", "Kartice i otvorene stavke",
                "Kartica analitike • otvorene stavke • dospijeća • IOS", "Otvori karticu", Color.FromArgb(124, 58, 237),
                delegate { OtvoriFormu<FrmKarticaAnalitikeErp>(); }), 0, 1);

            cards.Controls.Add(KreirajKarticu("FINA / GODINA", "Godišnji izvještaji",
                "GFI-POD • analiza godina • zatvaranje poslovne godine", "FINA / godina", Color.FromArgb(220, 38, 38),
                delegate { OtvoriFormu<FrmFinaIzvjestaj>(); }), 1, 1);

            cards.Controls.Add(KreirajKarticu("ŠIFARNICI", "Kontni plan i komitenti",
                "Kontni plan • komitenti • tipovi analitike", "Otvori kontni plan", Color.FromArgb(13, 148, 136),
                delegate { OtvoriFormu<FrmKonta>(); }), 2, 1);
            root.Controls.Add(cards, 0, 1);

            Panel status = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0, 10, 0, 0) };
            Panel active = new Panel { Dock = DockStyle.Left, Width = 380, BackColor = Color.FromArgb(233, 240, 249), Margin = Padding.Empty };
            // Draws a 1-pixel border; width and height minus one keep the right and bottom edges
            // inside the visible area.
            active.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Color.FromArgb(203, 213, 225))) { e.Graphics.DrawRectangle(p, 0, 0, active.Width - 1, active.Height - 1); }
            };
            Label activeTitle = new Label
            {
                Text = "AKTIVNA BAZA",
                Left = 16,
                Top = 12,
                Width = 200,
                Height = 20,
                ForeColor = Color.FromArgb(51, 65, 85),
                Font = new Font("Segoe UI", 8.0F, FontStyle.Bold)
            };
            // The Name is required: PopuniKontekstSesije finds this label by recursive search
            // through pnlHome and writes the database name into it.
            Label activeDb = new Label
            {
                Name = "lblActiveDb",
                Text = "...",
                Left = 16,
                Top = 34,
                Width = 340,
                Height = 30,
                ForeColor = _text,
                Font = new Font("Segoe UI", 13.0F, FontStyle.Bold)
            };
            // Filled with the SQL server and year by PopuniKontekstSesije; it stays empty if there
            // is no session.
            Label activeMeta = new Label
            {
                Name = "lblActiveMeta",
                Text = "",
                Left = 16,
                Top = 68,
                Width = 340,
                Height = 22,
                ForeColor = _muted,
                Font = new Font("Segoe UI", 8.0F)
            };
            active.Controls.Add(activeTitle);
            active.Controls.Add(activeDb);
            active.Controls.Add(activeMeta);
            status.Controls.Add(active);
            root.Controls.Add(status, 0, 2);

            pnlHome.Controls.Add(root);
        }

        /// <summary>
        /// Returns a white card with a coloured section caption, title, subtitle and an accent
        /// button that runs the given action. Only the button click runs the action, not a click on
        /// the card.
        /// </summary>
        private Panel KreirajKarticu(string section, string title, string subtitle, string buttonText, Color accent, Action action)
        {
            Panel card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 12, 12),
                Padding = new Padding(16),
                BackColor = Color.White,
                Cursor = Cursors.Default
            };
            // Repaints a light 1-pixel border on each paint, using the card's current size so the
            // border follows resizing.
            card.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (Pen borderPen = new Pen(Color.FromArgb(216, 226, 238)))
                {
                    e.Graphics.DrawRectangle(borderPen, 0, 0, card.Width - 1, card.Height - 1);
                }
            };

            // Widths are computed while the card still has its default size, so Math.Max
            // guarantees at least 120 pixels. The Right anchor then stretches the labels once the
            // grid sizes the card.
            Label sec = new Label
            {
                Text = section,
                Left = 16,
                Top = 15,
                Width = Math.Max(120, card.ClientSize.Width - 32),
                Height = 20,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = accent,
                Font = new Font("Segoe UI", 8.0F, FontStyle.Bold)
            };
            Label ttl = new Label
            {
                Text = title,
                Left = 16,
                Top = 41,
                Width = Math.Max(120, card.ClientSize.Width - 32),
                Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true,
                ForeColor = _text,
                Font = new Font("Segoe UI", 12.5F, FontStyle.Bold)
            };
            Label sub = new Label
            {
                Text = subtitle,
                Left = 16,
                Top = 74,
                Width = Math.Max(120, card.ClientSize.Width - 32),
                Height = 45,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true,
                ForeColor = _muted,
                Font = new Font("Segoe UI", 8.0F)
            };
            // Anchored bottom-left; the resize handler below also moves it explicitly relative to
            // the card height.
            Button btn = new Button
            {
                Text = buttonText,
                Left = 16,
                Top = 135,
                Width = 154,
                Height = 36,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.Flat,
                BackColor = accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += delegate { action(); };
            card.Controls.Add(sec);
            card.Controls.Add(ttl);
            card.Controls.Add(sub);
            card.Controls.Add(btn);
            // Keeps the button 18 pixels above the card bottom but never higher than 124, so it
            // cannot cover the subtitle. Example: height 220 → Top 166; height 150 → 150 − 54 =
            // 96, so 124 is used.
            card.Resize += delegate
            {
                btn.Top = Math.Max(124, card.ClientSize.Height - btn.Height - 18);
            };
            return card;
        }

        /// <summary>
        /// Adds a small caption row at the current _navY and advances the cursor by 25, which
        /// leaves a 2-pixel gap below the 23-pixel label.
        /// </summary>
        private void DodajNavGrupa(string tekst)
        {
            Label lbl = new Label
            {
                Text = "  " + tekst,
                Left = 0,
                Top = _navY,
                Width = 198,
                Height = 23,
                ForeColor = Color.FromArgb(126, 153, 191),
                Font = new Font("Segoe UI", 7.0F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            pnlNav.Controls.Add(lbl);
            _navY += 25;
        }

        /// <summary>
        /// Builds a clickable panel rather than a Button so it can show a flat coloured strip. With
        /// an accent colour the entry is filled and bold; without one it is transparent and regular
        /// weight.
        /// </summary>
        private void DodajNavBtn(string tekst, Action onClick, Color? activeColor = null)
        {
            Panel btn = new Panel
            {
                Left = 10,
                Top = _navY,
                Width = 178,
                Height = 34,
                BackColor = activeColor.HasValue ? activeColor.Value : Color.Transparent,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 2, 0, 2)
            };
            // The label fills the whole panel and would otherwise swallow mouse input, so click
            // and hover are wired on both the panel and the label below.
            Label lbl = new Label
            {
                Text = tekst,
                Dock = DockStyle.Fill,
                Padding = new Padding(9, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.3F, activeColor.HasValue ? FontStyle.Bold : FontStyle.Regular)
            };
            btn.Controls.Add(lbl);

            // The resting colour is captured after BackColor has been set, so MouseLeave restores
            // either the accent colour or transparency.
            Color normal = btn.BackColor;
            // Accent entries hover to a slightly lighter shade of their own colour; plain entries
            // hover to a fixed dark blue.
            Color hover = activeColor.HasValue
                ? ControlPaint.Light(activeColor.Value, 0.08F)
                : Color.FromArgb(30, 49, 78);
            btn.Click += delegate { onClick(); };
            lbl.Click += delegate { onClick(); };
            btn.MouseEnter += delegate { btn.BackColor = hover; };
            btn.MouseLeave += delegate { btn.BackColor = normal; };
            lbl.MouseEnter += delegate { btn.BackColor = hover; };
            lbl.MouseLeave += delegate { btn.BackColor = normal; };

            pnlNav.Controls.Add(btn);
            // Advances by 38, which is the 34-pixel height plus a 4-pixel gap, so consecutive
            // buttons never overlap.
            _navY += 38;
        }

        /// <summary>
        /// Reads the current session once and writes the same values into the status strip, the
        /// user card and the dashboard's active-database block. A missing session yields empty
        /// values, not an exception.
        /// </summary>
        private void PopuniKontekstSesije()
        {
            ErpModuleSession s = ErpModuleSession.Current;
            string baza = s == null ? "" : s.Baza ?? "";
            string godina = s == null || s.BazaGodina <= 0 ? "" : s.BazaGodina.ToString();
            // Prefers the full name and falls back to UserName when ImePrezime is null, empty or
            // whitespace.
            string korisnik = s == null ? "" : (string.IsNullOrWhiteSpace(s.ImePrezime) ? s.UserName : s.ImePrezime);

            statusFirma.Text = "Glavna knjiga";
            statusGodina.Text = "Godina: " + godina;
            statusBaza.Text = "Baza: " + baza;
            statusKorisnik.Text = "Korisnik: " + korisnik;

            // Indexing Controls by key searches only direct children of the card, which is where
            // lblUserCard was added.
            Label lblCard = pnlUserCard == null ? null : pnlUserCard.Controls["lblUserCard"] as Label;
            if (lblCard != null)
            {
                lblCard.Text = "Korisnik\n" + korisnik;
            }

            // Find with true searches recursively, which is needed because the label sits three
            // containers deep inside the root table and status panels.
            Control[] cActiveDb = pnlHome.Controls.Find("lblActiveDb", true);
            if (cActiveDb.Length > 0) cActiveDb[0].Text = baza;
            Control[] cActiveMeta = pnlHome.Controls.Find("lblActiveMeta", true);
            // Example: SqlServer "SRV", godina "2024" → "SRV   •   2024"; with no session the text
            // is just the separator.
            if (cActiveMeta.Length > 0) cActiveMeta[0].Text = (s == null ? "" : s.SqlServer ?? "") + "   •   " + godina;
        }

        /// <summary>
        /// Closes every MDI child, then shows the home panel and restores the same z-order as at
        /// startup so the bars stay in front of it.
        /// </summary>
        private void PrikaziPocetnu()
        {
            try
            {
                // MdiChildren returns an array, so closing forms while iterating it does not
                // disturb the loop. Any exception during closing is ignored and the home panel is
                // shown anyway.
                foreach (Form child in MdiChildren) child.Close();
            }
            catch { }
            pnlHome.Visible = true;
            pnlHome.BringToFront();
            pnlNav.BringToFront();
            pnlHeader.BringToFront();
            menuStrip.BringToFront();
            statusStrip.BringToFront();
        }

        private void SakrijPocetnu()
        {
            if (pnlHome != null) pnlHome.Visible = false;
        }

        /// <summary>
        /// Same single-instance rule as OtvoriFormu&lt;T&gt;, applied to the KUF/KIF form, which
        /// needs its service passed in. A found instance is brought forward without resetting its
        /// window state.
        /// </summary>
        private void OtvoriKufKif()
        {
            SakrijPocetnu();
            foreach (Form child in MdiChildren)
            {
                if (child is FrmKufKifEpDv && !child.IsDisposed)
                {
                    child.BringToFront();
                    return;
                }
            }
            FrmKufKifEpDv frm = new FrmKufKifEpDv(new KufKifService());
            frm.MdiParent = this;
            frm.WindowState = FormWindowState.Maximized;
            // Registers the shared handler so the home panel returns when this was the last open
            // child.
            frm.FormClosed += Child_FormClosed;
            frm.Show();
        }

        /// <summary>
        /// Hides the home panel, then either activates and maximizes an existing undisposed child
        /// of type T or creates, maximizes and shows a new one. So each form type has at most one
        /// MDI instance.
        /// </summary>
        private void OtvoriFormu<T>() where T : Form, new()
        {
            try
            {
                SakrijPocetnu();
                foreach (Form child in MdiChildren)
                {
                    if (child is T && !child.IsDisposed)
                    {
                        child.BringToFront();
                        child.WindowState = FormWindowState.Maximized;
                        return;
                    }
                }
                // new T() through a generic constraint is created by reflection, so an exception
                // in the form's constructor arrives wrapped. The loop in the catch unwraps it to
                // the innermost message.
                T f = new T();
                f.MdiParent = this;
                f.WindowState = FormWindowState.Maximized;
                f.FormClosed += Child_FormClosed;
                f.Show();
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                MessageBox.Show("Greška pri otvaranju forme:" + Environment.NewLine + ex.Message,
                    "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // SakrijPocetnu already hid the home panel, so it is restored if the failure left
                // no child window open.
                if (MdiChildren.Length == 0) PrikaziPocetnu();
            }
        }

        /// <summary>
        /// Shows the home panel again when the last child closes. BeginInvoke defers the check
        /// until after the close finishes, because the closing form is still counted in MdiChildren
        /// while FormClosed runs.
        /// </summary>
        private void Child_FormClosed(object sender, FormClosedEventArgs e)
        {
            BeginInvoke(new Action(delegate
            {
                if (MdiChildren.Length == 0)
                {
                    pnlHome.Visible = true;
                    pnlHome.BringToFront();
                    pnlNav.BringToFront();
                    pnlHeader.BringToFront();
                    menuStrip.BringToFront();
                    statusStrip.BringToFront();
                }
            }));
        }

        /// <summary>
        /// Writes the connection result into the header label: green with database, user and year
        /// on success, red "✕ Nema konekcije" on failure. Without a session the success text shows
        /// the detail string from DatabaseManager instead of the database name.
        /// </summary>
        private void TestKonekcije()
        {
            string detalj;
            bool uspjeh = DatabaseManager.Instance.TestKonekcije(out detalj);
            if (lblKonekcija != null)
            {
                ErpModuleSession s = ErpModuleSession.Current;
                // Example: UserName "user", BazaGodina 2024 → "   •   user   •   2024", which is
                // appended after the database name.
                string korisnik = s == null ? "" : "   •   " + s.UserName + "   •   " + s.BazaGodina;
                lblKonekcija.Text = uspjeh
                    ? "● SQL OK   •   " + (s == null ? detalj : s.Baza) + korisnik + "   •   talriNix token"
                    : "✕ Nema konekcije";
                lblKonekcija.ForeColor = uspjeh ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
            }
        }

        /// <summary>
        /// Same test as TestKonekcije, but the detail text goes to a message box and the header
        /// label is left unchanged.
        /// </summary>
        private void PrikaziTestKonekcije()
        {
            string detalj;
            bool uspjeh = DatabaseManager.Instance.TestKonekcije(out detalj);
            MessageBox.Show(detalj, uspjeh ? "Konekcija OK" : "Greška", MessageBoxButtons.OK,
                uspjeh ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }

        /// <summary>
        /// Opens the registry setup modally. The connection test afterwards refreshes the header
        /// with whatever settings are now in effect.
        /// </summary>
        private void OtvoriSetup()
        {
            FrmSetupRegistry frm = new FrmSetupRegistry();
            frm.ShowDialog();
            TestKonekcije();
        }

        /// <summary>
        /// The null-conditional reads leave the database and year lines blank when there is no
        /// session, instead of throwing.
        /// </summary>
        private void OProgramu()
        {
            MessageBox.Show(
                "GlavnaKnjiga · Finansije i izvještaji\n\nBaza: " + ErpModuleSession.Current?.Baza +
                "\nGodina: " + ErpModuleSession.Current?.BazaGodina +
                "\n\nPokrenuto preko talriNix tokena" +
                "\nRazvoj: Primjer Softver d.o.o.",
                "O programu", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
