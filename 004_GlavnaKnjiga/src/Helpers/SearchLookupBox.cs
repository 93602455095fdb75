/*
 * An editable combo box that searches as the user types. Each edit restarts a 250 ms timer, and
 * when the timer fires the Search delegate runs on a worker thread and fills the drop-down with
 * "code — name" choices. _version is bumped on every edit, commit, reset, new search and dispose,
 * so a finished search discards its result if anything changed meanwhile. _refreshing stops the
 * box's own text updates from being taken as typing. Accounts and Analytics are ready-made Search
 * functions over dbo.Konta and dbo.Komitenti.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorneRia.Helpers
{
    public sealed class SearchLookupBox : ComboBox
    {
        private readonly global::System.Windows.Forms.Timer _timer = new global::System.Windows.Forms.Timer { Interval = 250 };
        private int _version;
        private bool _refreshing;
        public Func<string, DataTable> Search { get; set; }
        public event EventHandler ChoiceCommitted, SearchRequested;
        public string SearchError { get; private set; }
        public string Code
        {
            get
            {
                var t = base.Text ?? "";
                // If a chosen item's text is still unchanged, its Code is returned directly.
                // Otherwise the text is cut at the first " — ", so "1200 — X" gives "1200" and a
                // typed "1200 " gives "1200".
                if (SelectedItem is Choice c && t == c.ToString()) return c.Code;
                var i = t.IndexOf(" — ", StringComparison.Ordinal);
                return (i < 0 ? t : t.Substring(0, i)).Trim();
            }
        }
        /// <summary>
        /// Reads return only the code while writes set the full displayed text; DisplayText gives
        /// the unsplit text.
        /// </summary>
        public new string Text { get => Code; set { base.Text = value; } }
        public string DisplayText => base.Text;
        public SearchLookupBox()
        {
            DropDownStyle = ComboBoxStyle.DropDown; AutoCompleteMode = AutoCompleteMode.None; DropDownWidth = 480; IntegralHeight = false; DropDownHeight = 240;
            _timer.Tick += async (s, e) => { _timer.Stop(); await SearchAsync(); };
            // Restarting the timer on each edit means only the last keystroke within 250 ms starts
            // a search.
            TextUpdate += (s, e) => { if (_refreshing) return; _version++; _timer.Stop(); _timer.Start(); };
            SelectionChangeCommitted += (s, e) => { if (_refreshing || !(SelectedItem is Choice c)) return; _version++; _timer.Stop(); _refreshing = true; base.Text = c.ToString(); _refreshing = false; ChoiceCommitted?.Invoke(this, EventArgs.Empty); };
            // Opening an empty list searches at once with the current text.
            DropDown += async (s, e) => { if (!_refreshing && Items.Count == 0) await SearchAsync(); };
        }
        public void ResetSearch()
        {
            _version++; _timer.Stop(); _refreshing = true; DroppedDown = false; Items.Clear(); Text = ""; _refreshing = false;
        }
        public async Task SearchAsync()
        {
            if (Search == null || IsDisposed || !IsHandleCreated) return;
            // The delegate, text, caret and version are captured before the await, because the
            // control can change while the search runs off the UI thread.
            var search = Search; var text = base.Text; var caret = SelectionStart; var version = ++_version;
            try
            {
                var result = await Task.Run(() => search(text));
                // The result is dropped if the box was disposed, a newer edit or search bumped the
                // version, or the text no longer matches what was searched.
                if (IsDisposed || version != _version || base.Text != text) return;
                _refreshing = true; BeginUpdate();
                // The text and caret are set again after the list opens, so the typed text stays
                // and the caret is clamped to its length.
                try { Items.Clear(); foreach (DataRow r in result.Rows) Items.Add(new Choice { Code = Convert.ToString(r[0]).Trim(), Name = Convert.ToString(r[1]).Trim() }); SelectedIndex = -1; Text = text; SearchError = null; DroppedDown = Items.Count > 0 && ContainsFocus; Text = text; SelectionStart = Math.Min(caret, text.Length); SelectionLength = 0; }
                finally { EndUpdate(); _refreshing = false; }
            }
            catch (Exception ex) { if (version != _version || IsDisposed) return; SearchError = ex.Message; DroppedDown = false; }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && DroppedDown) { DroppedDown = false; e.Handled = e.SuppressKeyPress = true; return; }
            if (e.KeyCode == Keys.F4) { e.Handled = e.SuppressKeyPress = true; SearchRequested?.Invoke(this, EventArgs.Empty); return; }
            // Enter on a highlighted choice commits it the same way a mouse selection does.
            if (e.KeyCode == Keys.Return && DroppedDown && SelectedItem is Choice c) { _version++; _timer.Stop(); DroppedDown = false; _refreshing = true; base.Text = c.ToString(); SelectionStart = base.Text.Length; _refreshing = false; e.Handled = e.SuppressKeyPress = true; ChoiceCommitted?.Invoke(this, EventArgs.Empty); return; }
            base.OnKeyDown(e);
        }
        protected override void Dispose(bool disposing) { if (disposing) { _version++; _timer.Dispose(); } base.Dispose(disposing); }
        private sealed class Choice { public string Code, Name; public override string ToString() { return Code + " — " + Name; } }

        public static DataTable Accounts(string query)
        {
            // An empty query returns the first 30 accounts. Results are ranked with an exact code
            // match first, then code-prefix matches, then description matches, each group ordered
            // by konto.
            return DatabaseManager.Instance.IzvrsiUpit(
                "SELECT TOP 30 LTRIM(RTRIM(konto)) Code,ISNULL(opis,'') Naziv\r\nFROM dbo.Konta WHERE @q='' OR LTRIM(RTRIM(konto)) LIKE @start OR opis LIKE @any\r\nORDER BY CASE WHEN LTRIM(RTRIM(konto))=@q THEN 0 WHEN LTRIM(RTRIM(konto)) LIKE @start THEN 1 ELSE 2 END,konto",
                new SqlParameter("@q", query.Trim()), new SqlParameter("@start", Escape(query.Trim()) + "%"), new SqlParameter("@any", "%" + Escape(query.Trim()) + "%"));
        }
        /// <summary>
        /// SIFRA is converted to varchar so it can be compared with LIKE, and only rows whose TIP
        /// equals type are searched.
        /// </summary>
        public static DataTable Analytics(string type, string query)
        {
            return DatabaseManager.Instance.IzvrsiUpit(
                "SELECT TOP 30 CONVERT(varchar(20),SIFRA) Code,LTRIM(RTRIM(ISNULL(NAZ1,'')+' '+ISNULL(NAZ2,''))) Naziv\r\nFROM dbo.Komitenti WHERE TIP=@type AND (@q='' OR CONVERT(varchar(20),SIFRA) LIKE @start OR NAZ1 LIKE @any OR NAZ2 LIKE @any OR PDVBROJ LIKE @any)\r\nORDER BY CASE WHEN CONVERT(varchar(20),SIFRA)=@q THEN 0 WHEN CONVERT(varchar(20),SIFRA) LIKE @start THEN 1 ELSE 2 END,SIFRA",
                new SqlParameter("@type", type), new SqlParameter("@q", query.Trim()), new SqlParameter("@start", Escape(query.Trim()) + "%"), new SqlParameter("@any", "%" + Escape(query.Trim()) + "%"));
        }
        /// <summary>
        /// Wraps LIKE wildcards in brackets so a typed %, _ or [ matches literally, for example
        /// "10_1" becomes "10[_]1". [ is replaced first; otherwise the brackets added for % and _
        /// would be escaped again.
        /// </summary>
        private static string Escape(string text) { return text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]"); }
    }
}
