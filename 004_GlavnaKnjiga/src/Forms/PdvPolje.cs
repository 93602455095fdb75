/*
 * Pairs a field number with a text box and converts its amount to and from text with dot grouping
 * and a decimal comma.
 */
using System;
using System.Windows.Forms;

namespace NorneRia.Forms
{
    internal class PdvPolje
    {
        public string BrPolja  { get; set; }
        public TextBox TxtIznos { get; set; }

        public void PostaviIznos(decimal v) =>
            TxtIznos.Text = v.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("bs-Latn-BA"));

        public decimal DajIznos()
        {
            // Drops dots and turns the comma into a point, so "1.234,50" parses as 1234.50; any
            // text that fails to parse returns 0.
            try { return decimal.Parse(TxtIznos.Text.Replace(".", "").Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }
}
