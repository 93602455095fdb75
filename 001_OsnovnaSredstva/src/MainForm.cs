/*
 * Builds the main MDI window of the fixed-asset module: a menu bar, a toolbar, a status bar and a
 * welcome dashboard that sits behind the child windows. Every menu item, toolbar button, sidebar
 * button and dashboard card ends in one of three openers: `OtvoriFormu<T>`, `OtvoriNovo` or
 * `OtvoriIzvjestaj`. Each opener hides the dashboard panel and shows a maximized MDI child. When
 * the last child closes, the dashboard is rebuilt so its summary figures are read from the
 * database again, and it is shown once more. The dashboard panel is not docked;
 * `PrilagodiDashboard` places it by hand between the strips on construction, on resize and on
 * load. The status bar and window title are filled from company data once, right after the
 * controls exist.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OsnovnaSredstva.Database;
using OsnovnaSredstva.Forms;

namespace OsnovnaSredstva
{
    public class MainForm : Form
    {
        /// <summary>
        /// Created in `InicijalizirajFormu`. `PrilagodiDashboard` reads its height, together with
        /// the toolbar's, to find where the dashboard panel starts.
        /// </summary>
        private MenuStrip _menuStrip;
        private ToolStrip _toolStrip;
        /// <summary>
        /// Its height is subtracted from the client height in `PrilagodiDashboard` so the dashboard
        /// panel does not run under the status bar.
        /// </summary>
        private StatusStrip _statusStrip;
        /// <summary>
        /// Right-hand status text. It starts as "Spreman" and `OtvoriFormu` overwrites it with the
        /// opened form's type name minus "Form". `OtvoriNovo` and `OtvoriIzvjestaj` leave it
        /// unchanged.
        /// </summary>
        private ToolStripStatusLabel _lblStatus;
        /// <summary>
        /// Left-hand status text holding the company name. `UcitajPodatkeStatusBar` fills it after
        /// the controls are built.
        /// </summary>
        private ToolStripStatusLabel _lblKompanija;
        /// <summary>
        /// Welcome dashboard host. It is visible only while no MDI child is active, and
        /// `IzgradiDashboard` empties and refills it on every rebuild.
        /// </summary>
        private Panel _panelMain;

        public MainForm()
        {
            // The status bar must be filled after the form is built, because
            // `UcitajPodatkeStatusBar` writes into `_lblKompanija`, which `InicijalizirajFormu`
            // creates.
            InicijalizirajFormu();
            UcitajPodatkeStatusBar();
            Helpers.HelpService.Attach(this, "index.html");
        }

        private void InicijalizirajFormu()
        {
            Text = "Evidencija Osnovnih Sredstava — Elsoftdoo Finans";
            Size = new Size(1400, 850);
            MinimumSize = new Size(1024, 600);
            StartPosition = FormStartPosition.CenterScreen;
            IsMdiContainer = true;
            Font = new Font("Segoe UI", 9f);
            Icon = SystemIcons.Application;
            // Keeps the dashboard visibility in step with the MDI state. When a child activates,
            // `ActiveMdiChild` is non-null and the panel hides. When activation ends with no
            // active child, the panel shows again.
            MdiChildActivate += (s, e) => _panelMain.Visible = ActiveMdiChild == null;

            // ══ MENU STRIP ══════════════════════════════════════════════════
            _menuStrip = new MenuStrip();
            _menuStrip.BackColor = Color.FromArgb(30, 64, 115);
            _menuStrip.ForeColor = Color.White;
            _menuStrip.Renderer = new CustomMenuRenderer();

            // Osnovna Sredstva
            var mOS = new ToolStripMenuItem("🏢  Osnovna Sredstva");
            // `MI` wraps each lambda in a `Click` handler. `OtvoriFormu` keeps one instance per
            // form type, so picking an item whose form is already open only activates that window.
            mOS.DropDownItems.Add(MI("📋  Pregled svih sredstava", () => OtvoriFormu<OsnovnaSredstvaListaForm>()));
            // A new asset goes through `OtvoriNovo` instead of `OtvoriFormu`, because its form
            // takes a constructor argument and several may be open at once.
            mOS.DropDownItems.Add(MI("➕  Novo osnovno sredstvo", () => OtvoriNovo()));
            mOS.DropDownItems.Add(new ToolStripSeparator());
            mOS.DropDownItems.Add(MI("📍  Lokacije", () => OtvoriFormu<LokacijeForm>()));
            mOS.DropDownItems.Add(MI("👥  Odgovorna lica", () => OtvoriFormu<OdgovornaLicaForm>()));
            mOS.DropDownItems.Add(MI("📂  Grupe i kategorije", () => OtvoriFormu<GrupeForm>()));

            // Amortizacija
            var mAmor = new ToolStripMenuItem("📊  Amortizacija");
            mAmor.DropDownItems.Add(MI("🔢  Obračun amortizacije", () => OtvoriFormu<AmortizacijaForm>()));
            mAmor.DropDownItems.Add(MI("📒  Pregled knjiženja", () => OtvoriFormu<KnjizenjePregledForm>()));
            mAmor.DropDownItems.Add(MI("🃏  Kartica sredstva", () => OtvoriFormu<KarticaSredstvaForm>()));

            // Revalorizacija
            var mReval = new ToolStripMenuItem("🔄  Revalorizacija");
            mReval.DropDownItems.Add(MI("📝  Knjiženje revalorizacije", () => OtvoriFormu<RevalorizacijaForm>()));
            mReval.DropDownItems.Add(MI("📋  Pregled revalorizacija", () => OtvoriFormu<RevalorizacijaPregledForm>()));

            // Rashod/Prodaja
            var mRashod = new ToolStripMenuItem("🗑️  Rashod/Prodaja");
            mRashod.DropDownItems.Add(MI("💼  Rashod sredstva", () => OtvoriFormu<RashodForm>()));
            mRashod.DropDownItems.Add(MI("📋  Pregled rashoda", () => OtvoriFormu<RashodPregledForm>()));

            // Glavna knjiga
            var mGK = new ToolStripMenuItem("📒  Glavna Knjiga");
            // Both general-ledger items open `KnjizenjUGKForm`. Since `OtvoriFormu` reuses an
            // existing instance of the type, choosing the second item while the first is open just
            // activates the same window.
            mGK.DropDownItems.Add(MI("📒  Knjiženje u GK", () => OtvoriFormu<KnjizenjUGKForm>()));
            mGK.DropDownItems.Add(MI("📋  Pregled GK naloga", () => OtvoriFormu<KnjizenjUGKForm>()));
            mGK.DropDownItems.Add(new ToolStripSeparator());
            mGK.DropDownItems.Add(MI("📅  Prenos u novu poslovnu godinu", () => OtvoriFormu<PrijenosGodineForm>()));

            // Izvještaji
            var mIzv = new ToolStripMenuItem("📄  Izvještaji");
            // Each report entry passes a type key to `IzvjestajiForm` through `OtvoriIzvjestaj`.
            // These windows are not deduplicated, so opening two reports gives two windows.
            mIzv.DropDownItems.Add(MI("📗  Knjiga OS", () => OtvoriIzvjestaj("knjiga")));
            mIzv.DropDownItems.Add(MI("📊  Rekapitulacija po grupama", () => OtvoriIzvjestaj("grupe")));
            mIzv.DropDownItems.Add(MI("📍  OS po lokaciji", () => OtvoriIzvjestaj("lokacija")));
            mIzv.DropDownItems.Add(MI("⚖️  Usklađenje s GK", () => OtvoriIzvjestaj("gk")));
            mIzv.DropDownItems.Add(new ToolStripSeparator());
            mIzv.DropDownItems.Add(MI("📄  Svi izvještaji...", () => OtvoriFormu<IzvjestajiForm>()));
            mIzv.DropDownItems.Add(new ToolStripSeparator());
            // CSV export opens the same `IzvjestajiForm` type as "Svi izvještaji...". If any
            // `IzvjestajiForm` is already open, including one opened from a report entry above,
            // that window is activated instead.
            mIzv.DropDownItems.Add(MI("💾  Izvoz CSV", () => OtvoriFormu<IzvjestajiForm>()));

            // Podešavanja
            var mSetup = new ToolStripMenuItem("⚙️  Podešavanja");
            mSetup.DropDownItems.Add(MI("📥  Import OS iz XLS fajla", () => OtvoriFormu<ImportOSForm>()));
            mSetup.DropDownItems.Add(new ToolStripSeparator());
            mSetup.DropDownItems.Add(MI("🏢  Podaci kompanije", () => OtvoriFormu<PodaciKompanijeForm>()));
            mSetup.DropDownItems.Add(MI("🔍  Registry / konekcija debug", () =>
            {
                // Shown modally, owned by this form, and not as an MDI child. The dashboard
                // panel's visibility therefore does not change, and any error goes to the shared
                // error box.
                try { new RegistryDebugForm().ShowDialog(this); }
                catch (Exception ex) { PrikaziGresku(ex); }
            }));

            // Prozori
            var mProzori = new ToolStripMenuItem("🪟  Prozori");
            // `LayoutMdi` only arranges the open children. The children open maximized, so tiling
            // or cascading takes them out of the maximized state.
            mProzori.DropDownItems.Add(MI("Kaskadno", () => LayoutMdi(MdiLayout.Cascade)));
            mProzori.DropDownItems.Add(MI("Horizontalno", () => LayoutMdi(MdiLayout.TileHorizontal)));
            mProzori.DropDownItems.Add(MI("Vertikalno", () => LayoutMdi(MdiLayout.TileVertical)));
            mProzori.DropDownItems.Add(new ToolStripSeparator());
            // Closes every child and brings the dashboard back in one step.
            mProzori.DropDownItems.Add(MI("Zatvori sve", () => ZatvoriSve()));

            // The menus appear left to right in the order of this array.
            _menuStrip.Items.AddRange(new ToolStripItem[]
            {
                mOS, mAmor, mReval, mRashod, mGK, mIzv, mSetup, mProzori
            });

            // ══ TOOL STRIP ══════════════════════════════════════════════════
            _toolStrip = new ToolStrip();
            _toolStrip.BackColor = Color.FromArgb(245, 247, 250);
            _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            _toolStrip.Padding = new Padding(4, 2, 0, 2);
            _toolStrip.ImageScalingSize = new Size(16, 16);

            // `TB` adds each button straight into `_toolStrip`, so the toolbar has to be created
            // above these calls.
            TB("📋 Pregled OS", () => OtvoriFormu<OsnovnaSredstvaListaForm>());
            TB("➕ Novo sredstvo", () => OtvoriNovo());
            _toolStrip.Items.Add(new ToolStripSeparator());
            TB("📊 Amortizacija", () => OtvoriFormu<AmortizacijaForm>());
            TB("🔄 Revalorizacija", () => OtvoriFormu<RevalorizacijaForm>());
            TB("📒 GK Knjiženje", () => OtvoriFormu<KnjizenjUGKForm>());
            _toolStrip.Items.Add(new ToolStripSeparator());
            TB("📄 Izvještaji", () => OtvoriFormu<IzvjestajiForm>());

            // ══ STATUS STRIP ════════════════════════════════════════════════
            _statusStrip = new StatusStrip();
            _statusStrip.BackColor = Color.FromArgb(30, 64, 115);
            _statusStrip.ForeColor = Color.White;

            // `Spring` is false here and true only on the spacer. The spacer takes up all free
            // width, which pushes `_lblStatus` and the date to the right edge.
            _lblKompanija = new ToolStripStatusLabel("") { Spring = false };
            _lblStatus = new ToolStripStatusLabel("Spreman") { Spring = false };
            var spacer = new ToolStripStatusLabel("") { Spring = true };
            // The date and time are formatted once, when the form is built. Nothing here updates
            // them later.
            var lblDatum = new ToolStripStatusLabel(DateTime.Now.ToString("dd.MM.yyyy  HH:mm")) { Spring = false };

            _statusStrip.Items.AddRange(new ToolStripItem[]
            {
                _lblKompanija, spacer, _lblStatus, new ToolStripSeparator(), lblDatum
            });

            // ══ MAIN PANEL (welcome dashboard) ══════════════════════════════
            _panelMain = new Panel();
            _panelMain.BackColor = Color.FromArgb(240, 243, 248);
            _panelMain.Visible = true;

            // The first build also queries the summary figures, so the dashboard opens with
            // current totals.
            IzgradiDashboard();

            // Resize handler
            Resize += (s, e) => PrilagodiDashboard();

            // ══ DODAJ U FORM ─────────────────────────────────────────────
            Controls.Add(_panelMain);
            // The strips dock while `_panelMain` keeps an absolute position. The order of these
            // `Add` calls sets how the docked strips stack against each other.
            Controls.Add(_toolStrip);
            Controls.Add(_menuStrip);
            Controls.Add(_statusStrip);
            // Registers the menu strip as the form's main menu, which Windows Forms uses for MDI
            // menu merging and keyboard menu access.
            MainMenuStrip = _menuStrip;
            PrilagodiDashboard(); // početni ekran odmah dobija veličinu prozora (prazan panel s AutoScroll ruši raspored pod Mono)
        }

        /// <summary>
        /// Rebuilds the whole dashboard from nothing on each call: it clears the panel and reloads
        /// the asset totals from the database. Layout is suspended until the end so the many nested
        /// controls are arranged in one pass.
        /// </summary>
        private void IzgradiDashboard()
        {
            _panelMain.SuspendLayout();
            // Clearing first keeps repeated rebuilds, after every "last child closed", from
            // stacking duplicate dashboards.
            _panelMain.Controls.Clear();
            _panelMain.BackColor = Color.FromArgb(238, 244, 250);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.FromArgb(238, 244, 250),
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The sidebar column is fixed at 255 px and the content column takes the rest. With
            // the sidebar's padding, 255 − 16 − 16 leaves 223 px, which fits the 210-px sidebar
            // buttons.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 255));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _panelMain.Controls.Add(root);

            // ------------------------- sidebar -------------------------
            var side = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(8, 26, 58),
                Padding = new Padding(16, 18, 16, 16),
                Margin = new Padding(0)
            };
            root.Controls.Add(side, 0, 0);

            var brand = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.FromArgb(14, 42, 92),
                Padding = new Padding(16, 14, 12, 12)
            };
            side.Controls.Add(brand);

            brand.Controls.Add(new Label
            {
                Text = "talriNix",
                ForeColor = Color.FromArgb(125, 211, 252),
                Font = new Font("Segoe UI", 27F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(14, 10)
            });
            brand.Controls.Add(new Label
            {
                Text = "OBROTIA ERP SYSTEM",
                ForeColor = Color.FromArgb(218, 231, 255),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                AutoSize = true,
                Location = new Point(16, 54)
            });
            brand.Controls.Add(new Label
            {
                Text = "OSNOVNA SREDSTVA",
                ForeColor = Color.FromArgb(167, 139, 250),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 78)
            });

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 108,
                BackColor = Color.FromArgb(7, 22, 47),
                Padding = new Padding(14, 12, 14, 10)
            };
            side.Controls.Add(footer);

            var badges = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 28,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            badges.Controls.Add(Badge("C#", Color.FromArgb(37, 99, 235)));
            badges.Controls.Add(Badge(".NET", Color.FromArgb(109, 40, 217)));
            badges.Controls.Add(Badge("SQL", Color.FromArgb(245, 158, 11)));
            footer.Controls.Add(badges);

            footer.Controls.Add(new Label
            {
                Text = "OBROTIA",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 23F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(13, 41)
            });
            footer.Controls.Add(new Label
            {
                Text = "V A L D O R A",
                ForeColor = Color.FromArgb(59, 130, 246),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 77)
            });

            // `nav` fills whatever height the brand header at the top and the footer at the bottom
            // leave. `AutoScroll` lets the buttons scroll when the window is too short for all of
            // them.
            var nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0, 18, 0, 8)
            };
            side.Controls.Add(nav);
            // Moves `nav` between the header and the footer in the child collection. Dock layout
            // follows this order, so it controls how the fill area is worked out against the two
            // fixed bands.
            side.Controls.SetChildIndex(nav, 1);

            nav.Controls.Add(SideLabel("NAVIGACIJA"));
            // The home button is drawn as active and does nothing on click, since it stands for
            // the dashboard that is already showing.
            nav.Controls.Add(SideButton("🏠  Početni pregled", () => { }, true));
            nav.Controls.Add(SideButton("📋  Pregled svih sredstava", () => OtvoriFormu<OsnovnaSredstvaListaForm>()));
            nav.Controls.Add(SideButton("➕  Novo osnovno sredstvo", () => OtvoriNovo()));
            nav.Controls.Add(SideButton("📊  Amortizacija", () => OtvoriFormu<AmortizacijaForm>()));
            nav.Controls.Add(SideButton("🔄  Revalorizacija", () => OtvoriFormu<RevalorizacijaForm>()));
            nav.Controls.Add(SideButton("🗑  Rashod / prodaja", () => OtvoriFormu<RashodForm>()));
            nav.Controls.Add(SideButton("📒  Knjiženje u GK", () => OtvoriFormu<KnjizenjUGKForm>()));
            nav.Controls.Add(SideButton("📄  Izvještaji", () => OtvoriFormu<IzvjestajiForm>()));
            nav.Controls.Add(SideButton("📅  Prenos u novu godinu", () => OtvoriFormu<PrijenosGodineForm>()));
            nav.Controls.Add(SideLabel("POMOĆ"));
            // A custom colour overrides the active and inactive colours in `SideButton`, and it
            // also changes the hover colour.
            nav.Controls.Add(SideButton("🎧  Podrška", () => OtvoriPodrsku(), false, Color.FromArgb(124, 58, 237)));

            // ------------------------- main -------------------------
            var main = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(238, 244, 250),
                Padding = new Padding(22, 18, 22, 18),
                AutoScroll = true,
                Margin = new Padding(0)
            };
            root.Controls.Add(main, 1, 0);

            var top = new RoundedPanel
            {
                Dock = DockStyle.Top,
                Height = 128,
                BackColor = Color.White,
                BorderColor = Color.FromArgb(216, 225, 236),
                Radius = 16,
                Padding = new Padding(22, 18, 22, 16)
            };
            main.Controls.Add(top);

            top.Controls.Add(new Label
            {
                Text = "Osnovna sredstva",
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(22, 18)
            });
            top.Controls.Add(new Label
            {
                Text = "Inventar, amortizacija, promjene, rashod i usklađenje sa Glavnom knjigom",
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 10F),
                AutoSize = true,
                Location = new Point(24, 58)
            });

            var statusFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Location = new Point(24, 86)
            };
            statusFlow.Controls.Add(StatusChip("●  SQL povezano", Color.FromArgb(236, 253, 243), Color.FromArgb(22, 101, 52)));
            statusFlow.Controls.Add(StatusChip("✓  Modul aktivan", Color.FromArgb(239, 246, 255), Color.FromArgb(29, 78, 216)));
            statusFlow.Controls.Add(StatusChip("🎧  Podrška dostupna", Color.FromArgb(245, 243, 255), Color.FromArgb(109, 40, 217)));
            top.Controls.Add(statusFlow);

            var supportTop = NewModernButton("🎧  Podrška", Color.FromArgb(124, 58, 237), Color.White, 116, 40);
            supportTop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The initial position uses the panel's width before any layout has run. The `Resize`
            // handler below moves the button again once real sizes are known, keeping a 22-px
            // right margin. For example, with a client width of 1000 and a 116-px button, it sits
            // at x = 1000 − 116 − 22 = 862.
            supportTop.Location = new Point(top.Width - supportTop.Width - 22, 22);
            supportTop.Click += (s, e) => OtvoriPodrsku();
            top.Controls.Add(supportTop);
            top.Resize += (s, e) => supportTop.Location = new Point(top.ClientSize.Width - supportTop.Width - 22, 22);

            var content = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0, 14, 0, 0),
                Location = new Point(0, 136),
                Size = new Size(Math.Max(100, main.ClientSize.Width), Math.Max(100, main.ClientSize.Height - 136)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            main.Controls.Add(content);

            // The fixed 1050-px width is split into four 25 % columns of about 262 px each, one
            // per summary card.
            var stats = new TableLayoutPanel
            {
                Width = 1050,
                Height = 120,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 14)
            };
            for (int i = 0; i < 4; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            // These defaults stay in place when the query fails or returns no rows, so the
            // dashboard shows zeros instead of an error.
            string brojSredstava = "0 kom";
            string ukupnaNabavna = "0,00 KM";
            string ukupnaIspravka = "0,00 KM";
            string sadasnjaVrijednost = "0,00 KM";
            try
            {
                var dal = new OsnovnaSredstva.Database.OsnovnaSredstvaDAL();
                // Only the first row of the result is read. It must hold the columns
                // `AktivnaSredstva`, `UkupnoNabavna`, `UkupnoIspravka` and `UkupnoSadašnja`.
                var t = dal.SumarniBilansOS();
                if (t.Rows.Count > 0)
                {
                    var r = t.Rows[0];
                    // If `AktivnaSredstva` is null, the null-conditional gives null, and
                    // concatenation turns that into the string " kom". A DB null value instead
                    // prints its empty string form, with the same result. If a later column is
                    // missing, the values already assigned stay and the rest keep their zero
                    // defaults.
                    brojSredstava = r["AktivnaSredstva"]?.ToString() + " kom";
                    ukupnaNabavna = Fmt(r["UkupnoNabavna"]) + " KM";
                    ukupnaIspravka = Fmt(r["UkupnoIspravka"]) + " KM";
                    sadasnjaVrijednost = Fmt(r["UkupnoSadašnja"]) + " KM";
                }
            }
            catch { }

            stats.Controls.Add(StatCard("Aktivna sredstva", brojSredstava, "🏢", Color.FromArgb(37, 99, 235)), 0, 0);
            stats.Controls.Add(StatCard("Nabavna vrijednost", ukupnaNabavna, "💳", Color.FromArgb(22, 163, 74)), 1, 0);
            stats.Controls.Add(StatCard("Ispravka vrijednosti", ukupnaIspravka, "📉", Color.FromArgb(220, 38, 38)), 2, 0);
            stats.Controls.Add(StatCard("Sadašnja vrijednost", sadasnjaVrijednost, "📊", Color.FromArgb(124, 58, 237)), 3, 0);
            content.Controls.Add(stats);

            content.Controls.Add(new Label
            {
                Text = "BRZI PRISTUP",
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(3, 2, 0, 8)
            });

            // The quick-access grid is 3 columns of about 350 px and 2 rows of 165 px each, from
            // 330 px split 50/50. That leaves room for a card's button, which ends at y = 101 + 38
            // = 139.
            var cards = new TableLayoutPanel
            {
                Width = 1050,
                Height = 330,
                ColumnCount = 3,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 14)
            };
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            cards.Controls.Add(ActionCard("📋", "Pregled osnovnih sredstava", "Kartice, nabavna vrijednost, lokacije i status sredstava", "Otvori pregled", Color.FromArgb(37, 99, 235), () => OtvoriFormu<OsnovnaSredstvaListaForm>()), 0, 0);
            cards.Controls.Add(ActionCard("➕", "Novo osnovno sredstvo", "Brzi unos novog sredstva i početnih podataka", "Novo sredstvo", Color.FromArgb(22, 163, 74), () => OtvoriNovo()), 1, 0);
            cards.Controls.Add(ActionCard("📊", "Amortizacija", "Obračun amortizacije i pregled knjiženja", "Obračun amortizacije", Color.FromArgb(14, 116, 144), () => OtvoriFormu<AmortizacijaForm>()), 2, 0);
            cards.Controls.Add(ActionCard("🔄", "Revalorizacija", "Promjena vrijednosti i pregled revalorizacija", "Otvori revalorizaciju", Color.FromArgb(124, 58, 237), () => OtvoriFormu<RevalorizacijaForm>()), 0, 1);
            cards.Controls.Add(ActionCard("📒", "Glavna knjiga", "Knjiženje osnovnih sredstava u finansijsko knjigovodstvo", "Knjiženje u GK", Color.FromArgb(3, 105, 161), () => OtvoriFormu<KnjizenjUGKForm>()), 1, 1);
            cards.Controls.Add(ActionCard("📄", "Izvještaji", "Knjiga OS, rekapitulacije, lokacije i usklađenje sa GK", "Otvori izvještaje", Color.FromArgb(180, 83, 9), () => OtvoriFormu<IzvjestajiForm>()), 2, 1);
            content.Controls.Add(cards);

            // Passing true makes the layout run at once for the whole rebuilt tree.
            _panelMain.ResumeLayout(true);
        }

        /// <summary>
        /// Builds a small coloured tag label for the sidebar footer. `AutoSize` fits it to the text
        /// plus its padding.
        /// </summary>
        private Control Badge(string text, Color back)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = back,
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                Padding = new Padding(7, 3, 7, 3),
                Margin = new Padding(0, 0, 6, 0)
            };
        }

        /// <summary>
        /// Builds a section heading for the sidebar. A fixed 210 × 25 size with bottom-left
        /// alignment lines it up with the 210-px buttons below it.
        /// </summary>
        private Label SideLabel(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(143, 169, 214),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                AutoSize = false,
                Width = 210,
                Height = 25,
                TextAlign = ContentAlignment.BottomLeft,
                Margin = new Padding(3, 7, 0, 4)
            };
        }

        /// <summary>
        /// Builds a flat sidebar button. When `custom` is given, it sets both the background and
        /// the border, so the active flag affects only the font weight. The hover colour becomes a
        /// fixed purple whenever any custom colour is passed.
        /// </summary>
        private Button SideButton(string text, Action click, bool active = false, Color? custom = null)
        {
            var b = new Button
            {
                Text = text,
                Width = 210,
                Height = 43
            };
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = custom ?? (active ? Color.FromArgb(37, 99, 235) : Color.FromArgb(16, 41, 85));
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 9.2F, active ? FontStyle.Bold : FontStyle.Regular);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Padding = new Padding(10, 0, 0, 0);
            b.Cursor = Cursors.Hand;
            b.Margin = new Padding(0, 0, 0, 7);
            b.FlatAppearance.BorderColor = custom ?? (active ? Color.FromArgb(96, 165, 250) : Color.FromArgb(24, 56, 111));
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = custom != null ? Color.FromArgb(109, 40, 217) : Color.FromArgb(30, 78, 150);
            // The button captures `click` and runs it on every press. The callers pass openers
            // that handle their own errors.
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Builds a coloured pill label for the header card's status row. The text is fixed and not
        /// read from any live state.
        /// </summary>
        private Control StatusChip(string text, Color back, Color fore)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                BackColor = back,
                ForeColor = fore,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Padding = new Padding(10, 6, 10, 6),
                Margin = new Padding(0, 0, 8, 0)
            };
        }

        /// <summary>
        /// Builds one summary card: the icon at the left, and the title and value stacked to its
        /// right at x = 55. The value is printed in the accent colour. `Dock.Fill` makes the card
        /// take the whole table cell.
        /// </summary>
        private Control StatCard(string title, string value, string icon, Color accent)
        {
            var p = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderColor = Color.FromArgb(216, 225, 236),
                Radius = 14,
                Margin = new Padding(0, 0, 12, 0),
                Padding = new Padding(15)
            };
            p.Controls.Add(new Label
            {
                Text = icon,
                Font = new Font("Segoe UI Emoji", 20F),
                AutoSize = true,
                Location = new Point(15, 12)
            });
            p.Controls.Add(new Label
            {
                Text = title,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.5F),
                AutoSize = true,
                Location = new Point(55, 16)
            });
            p.Controls.Add(new Label
            {
                Text = value,
                ForeColor = accent,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(55, 43)
            });
            return p;
        }

        /// <summary>
        /// Builds one quick-access card: icon, title, a description wrapped in a fixed 260 × 42
        /// box, and an action button. The button appends an arrow to its text and runs `click` when
        /// pressed.
        /// </summary>
        private Control ActionCard(string icon, string title, string desc, string buttonText, Color accent, Action click)
        {
            var p = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderColor = Color.FromArgb(216, 225, 236),
                Radius = 15,
                Margin = new Padding(0, 0, 12, 12),
                Padding = new Padding(16)
            };
            p.Controls.Add(new Label
            {
                Text = icon,
                Font = new Font("Segoe UI Emoji", 24F),
                AutoSize = true,
                Location = new Point(16, 13)
            });
            p.Controls.Add(new Label
            {
                Text = title,
                ForeColor = Color.FromArgb(15, 23, 42),
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(63, 16)
            });
            p.Controls.Add(new Label
            {
                Text = desc,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8.5F),
                AutoSize = false,
                Size = new Size(260, 42),
                Location = new Point(63, 45)
            });
            var b = NewModernButton(buttonText + "   →", accent, Color.White, 180, 38);
            b.Location = new Point(17, 101);
            b.Click += (s, e) => click();
            p.Controls.Add(b);
            return p;
        }

        /// <summary>
        /// Builds a flat button whose border matches its background. On hover it lightens the
        /// background by 8 % with `ControlPaint.Light`.
        /// </summary>
        private Button NewModernButton(string text, Color back, Color fore, int width, int height)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = height,
                BackColor = back,
                ForeColor = fore
            };
            b.FlatStyle = FlatStyle.Flat;
            b.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderColor = back;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, 0.08F);
            return b;
        }

        /// <summary>
        /// Opens support with a fixed context string naming this screen. A failure shows a warning
        /// instead of the generic error box, so no stack trace appears.
        /// </summary>
        private void OtvoriPodrsku()
        {
            try
            {
                talriNix.Shared.Support.Podrska.Otvori("Osnovna sredstva / Glavni ekran");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ne mogu otvoriti podršku.\n\n" + ex.Message,
                    "OBROTIA podrška", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Places the undocked dashboard panel between the toolbar and the status bar. For example,
        /// with a 24-px menu, a 25-px toolbar, a 22-px status bar and a client height of 811, the
        /// panel starts at y = 49 and is 811 − 49 − 22 = 740 px tall.
        /// </summary>
        private void PrilagodiDashboard()
        {
            // Guards calls that arrive before `InicijalizirajFormu` has created the panel.
            if (_panelMain == null) return;
            int top = _menuStrip.Height + _toolStrip.Height;
            int bottom = _statusStrip.Height;
            _panelMain.Location = new Point(0, top);
            // `Math.Max` clamps the height to 0 when the client area is shorter than the strips
            // together, for example while the window is minimized.
            _panelMain.Size = new Size(ClientSize.Width, Math.Max(0, ClientSize.Height - top - bottom));
        }

        /// <summary>
        /// Opens at most one MDI child per form type `T`. `new()` is required because the form is
        /// built with its parameterless constructor.
        /// </summary>
        private void OtvoriFormu<T>() where T : Form, new()
        {
            try
            {
                // The check is by type, not by instance. An `IzvjestajiForm` opened through
                // `OtvoriIzvjestaj` also counts, so it is activated instead of a new one being
                // made.
                foreach (Form f in MdiChildren)
                {
                    if (f is T) { f.Activate(); return; }
                }

                // Hidden before `Show` so the dashboard never paints over the new child.
                // `MdiChildActivate` would hide it too, but only once the child activates.
                _panelMain.Visible = false;

                var frm = new T { MdiParent = this, WindowState = FormWindowState.Maximized };
                frm.Show();

                // The handler is attached after `Show`. When the closing form leaves no MDI
                // children, the dashboard is rebuilt so its totals reflect any changes made in
                // that form.
                frm.FormClosed += (s, e) =>
                {
                    if (MdiChildren.Length == 0)
                    {
                        IzgradiDashboard();
                        PrilagodiDashboard();
                        _panelMain.Visible = true;
                    }
                };

                // `Replace` removes every "Form" in the type name. For example, `AmortizacijaForm`
                // becomes "Amortizacija" and `OsnovnaSredstvaListaForm` becomes
                // "OsnovnaSredstvaLista".
                _lblStatus.Text = typeof(T).Name.Replace("Form", "");
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Opens the asset-entry form with argument 0. It does not look for an existing window, so
        /// each call adds another entry window, and the status text is not updated.
        /// </summary>
        private void OtvoriNovo()
        {
            try
            {
                _panelMain.Visible = false;
                var frm = new OsnovnoSredstvoForm(0)
                { MdiParent = this, WindowState = FormWindowState.Maximized };
                frm.Show();

                frm.FormClosed += (s, e) =>
                {
                    if (MdiChildren.Length == 0)
                    {
                        IzgradiDashboard();
                        PrilagodiDashboard();
                        _panelMain.Visible = true;
                    }
                };
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Opens a report window preset by `tip`, which is one of the keys passed from the Reports
        /// menu. It creates a new window on every call and returns the dashboard the same way as
        /// the other openers.
        /// </summary>
        private void OtvoriIzvjestaj(string tip)
        {
            try
            {
                _panelMain.Visible = false;
                var frm = new IzvjestajiForm(tip) { MdiParent = this, WindowState = FormWindowState.Maximized };
                frm.Show();
                frm.FormClosed += (s, e) =>
                {
                    if (MdiChildren.Length == 0)
                    {
                        IzgradiDashboard();
                        PrilagodiDashboard();
                        _panelMain.Visible = true;
                    }
                };
            }
            catch (Exception ex) { PrikaziGresku(ex); }
        }

        /// <summary>
        /// Asks every child to close, then rebuilds and shows the dashboard directly, whatever the
        /// children's own `FormClosed` handlers have done.
        /// </summary>
        private void ZatvoriSve()
        {
            foreach (Form f in MdiChildren) f.Close();
            IzgradiDashboard();
            PrilagodiDashboard();
            _panelMain.Visible = true;
        }

        /// <summary>
        /// Shared error box for the openers. It shows both the message and the stack trace.
        /// </summary>
        private void PrikaziGresku(Exception ex)
        {
            MessageBox.Show($"Greška pri otvaranju forme:\n\n{ex.Message}\n\n{ex.StackTrace}",
                "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Positions the panel again at load, when the strips and client area have their final
        /// sizes. The earlier call in `InicijalizirajFormu` ran before the form was shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PrilagodiDashboard();
        }

        /// <summary>
        /// Wraps an `Action` as a menu item's `Click` handler so menu building stays one line per
        /// entry.
        /// </summary>
        private ToolStripMenuItem MI(string text, Action onClick)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (s, e) => onClick();
            return item;
        }

        /// <summary>
        /// Adds a toolbar button straight into `_toolStrip`, padding the text with two spaces on
        /// each side for a wider hit area.
        /// </summary>
        private void TB(string text, Action onClick)
        {
            var btn = new ToolStripButton("  " + text + "  ");
            btn.Click += (s, e) => onClick();
            _toolStrip.Items.Add(btn);
        }

        /// <summary>
        /// Fills the company label and window title from the company data. It also seeds local
        /// settings from that data without ever overwriting a setting that already has a value. Any
        /// failure is swallowed, which leaves the label empty and the title at its default.
        /// </summary>
        private void UcitajPodatkeStatusBar()
        {
            try
            {
                var db = OsnovnaSredstva.Database.DatabaseManager.Instance;

                // A value is written only when it is non-blank and the stored setting is blank. A
                // non-empty `Adresa` is therefore saved once, and later changes in the source data
                // are not copied.
                void Spremi(string f, string v)
                {
                    if (!string.IsNullOrWhiteSpace(v) && string.IsNullOrWhiteSpace(db.DobaviPodešavanje(f)))
                        db.SačuvajPodešavanje(f, v);
                }

                var e = db.DobaviObrotiaPodatke();
                // On a successful load, the window title shows the company name and year, for
                // example "… — Name  [year]".
                if (e.Ucitano)
                {
                    _lblKompanija.Text = $"  🏢  {e.Naziv}";
                    Text = $"Evidencija Osnovnih Sredstava — {e.Naziv}  [{e.Godina}]";
                    Spremi("NazivKompanije", e.Naziv);
                    Spremi("Adresa", e.Adresa);
                    Spremi("PDVBroj", e.PDVBroj);
                    Spremi("IdBroj", e.IDBroj);
                    Spremi("Valuta", e.Valuta);
                    // The year is stored as text because settings are written as strings.
                    Spremi("GodinaOS", e.Godina.ToString());
                    Spremi("KontoDobavljaca", e.KontoDobavljaca);
                    Spremi("KontoKupaca", e.KontoKupaca);
                }
                else
                {
                    // When loading fails, the name already stored in settings is shown. If it is
                    // blank, a dash is shown instead.
                    string naziv = db.DobaviPodešavanje("NazivKompanije");
                    _lblKompanija.Text = "  🏢  " + (string.IsNullOrWhiteSpace(naziv) ? "—" : naziv);
                }
            }
            catch { }
        }

        /// <summary>
        /// Formats a database value for the summary cards. Null or DB null gives the fixed "0,00".
        /// Any other value becomes a decimal with two decimals and group separators in the current
        /// culture, so 1234.5 prints as "1,234.50" under an English culture and as "1.234,50" under
        /// one that uses a comma decimal.
        /// </summary>
        private string Fmt(object val)
        {
            if (val == null || val == DBNull.Value) return "0,00";
            return Convert.ToDecimal(val).ToString("N2");
        }
    }
}
