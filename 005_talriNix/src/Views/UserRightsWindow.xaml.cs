/*
 * Edits a user's per-module rights in one company database. Each level combo from the markup gets
 * a matching action combo, which the constructor creates in column 2 of the same row and records
 * in actions. One stored integer per module is split into level and action on load, then rebuilt
 * with LegacyRights.Encode on save. Saving is refused until a load has succeeded, and every module
 * needs both a level and an action.
 */
using System.Windows;
using System.Windows.Controls;
using talriNix.Models;
using talriNix.Services;
using talriNix.Shared.Security;

namespace talriNix.Views
{
    public partial class UserRightsWindow : Window
    {
        private readonly UserService service = new();
        private readonly UserRow user; private readonly Firma firma;
        /// <summary>
        /// Maps each level combo to its generated action combo; Set and V look pairs up here.
        /// </summary>
        private readonly Dictionary<ComboBox, ComboBox> actions = new();
        private bool loaded;
        /// <summary>
        /// Value is what gets stored and Text is what the combo displays.
        /// </summary>
        private sealed record RightChoice(int Value, string Text);

        public UserRightsWindow(UserRow u, Firma firma)
        {
            UserService.DemandAdministrator();
            InitializeComponent();
            user = u; this.firma = firma;
            title.Text = "Prava: " + u.UserName;
            subtitle.Text = $"{firma.Opis}  •  {firma.BazaGodina}  •  {firma.Baza}";

            // Only mat, vp, mp, inv and bl get the third level, "Odabrani objekti"; the other
            // modules offer just no access or access.
            void Fill(ComboBox box, bool three)
            {
                box.ItemsSource = three
                    ? new[] {
                        new RightChoice(0, "Nema pristupa"),
                        new RightChoice(1, "Svi objekti"),
                        new RightChoice(2, "Odabrani objekti") }
                    : new[] {
                        new RightChoice(0, "Nema pristupa"),
                        new RightChoice(1, "Pristup") };
                box.DisplayMemberPath = "Text";
                box.SelectedValuePath = "Value";

                // Add action column
                var action = new ComboBox
                {
                    DisplayMemberPath = "Text",
                    SelectedValuePath = "Value",
                    Margin = box.Margin,
                    ItemsSource = new[]
                    {
                        new RightChoice(0, "Unos i korekcije — rasknjižavanje ili storno"),
                        new RightChoice(1, "Unos i korekcije — obavezno storno"),
                        new RightChoice(2, "Samo unos novih dokumenata"),
                        new RightChoice(4, "Samo pregled")
                    }
                };
                // Assumes the level combo sits directly in a Grid; the cast below throws
                // otherwise.
                Grid.SetRow(action, Grid.GetRow(box));
                Grid.SetColumn(action, 2);
                ((Grid)box.Parent).Children.Add(action);
                // Dictionary.Add throws on a duplicate key, so Fill must run once per combo.
                actions.Add(box, action);
            }
            foreach (var box in new[] { mat, vp, mp, inv, bl, gk, fa, pl, kk })
                Fill(box, new[] { mat, vp, mp, inv, bl }.Contains(box));
            Loaded += async (_, _) => await LoadRightsAsync();
        }
        private async Task LoadRightsAsync()
        {
            try
            {
                var p = await service.GetRightsAsync(AppSession.Config, firma.Baza, user.KorisnikID);
                // Any nonzero stored value counts as active.
                akt.IsChecked = p.Aktivan != 0;
                Set(mat, p.Materijalno); Set(vp, p.Veleprodaja); Set(mp, p.Maloprodaja);
                Set(inv, p.Inventar); Set(bl, p.Blagajna); Set(gk, p.GlavnaKnjiga);
                Set(fa, p.Fakture); Set(pl, p.Plate); Set(kk, p.KifKuf);
                fis.IsChecked = p.FiskalnaKasa != 0;
                loaded = true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Učitavanje prava"); }
        }
        private void Set(ComboBox box, int value)
        {
            // The low two bits give the level and the remaining bits the action. For example, a
            // stored 9 gives level 1 and action 2.
            box.SelectedValue = value & 0x03;
            int action = value >> 2;
            // Action 3 is not normally offered. It is appended only when stored data carries it,
            // so the existing right still shows with a prompt to choose a new one.
            if (action == 3)
            {
                actions[box].ItemsSource =
                    ((RightChoice[])actions[box].ItemsSource).Append(
                        new RightChoice(3,
                            "Staro pravo (ne koristi se) — odaberite novo pravo")).ToArray();
            }
            actions[box].SelectedValue = action;
        }

        private int V(ComboBox box)
        {
            // A module with no level or no action selected aborts the whole save with a message.
            if (box.SelectedValue is not int level ||
                actions[box].SelectedValue is not int action)
            {
                throw new InvalidOperationException(
                    "Odaberite pristup i dozvoljene radnje za svaki modul.");
            }

            return LegacyRights.Encode(level, action);
        }

        private async void Save_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // Without a successful load the combos are still empty or at defaults, so saving
                // is blocked rather than writing them over the stored rights.
                if (!loaded)
                    throw new InvalidOperationException(
                        "Prava nisu učitana. Snimanje nije dozvoljeno.");
                // All V calls are evaluated before SaveRightsAsync starts, so one incomplete
                // module throws before anything is written.
                await service.SaveRightsAsync(AppSession.Config, firma.Baza, user.KorisnikID,
                    akt.IsChecked == true ? 1 : 0, V(mat), V(vp), V(mp),
                    V(inv), V(bl), V(gk), V(fa), V(pl),
                    fis.IsChecked == true ? 1 : 0, V(kk));
                // Closes the dialog as accepted only after the save completes.
                DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
    }
}
