/*
 * Holds one year's figures as settable decimal totals plus two twelve-slot arrays that callers
 * fill element by element.
 */
using System.Drawing.Text;
using System.Linq.Expressions;
using System.Security.Policy;

namespace NorneRia.Forms
{
    internal class GodisniPodaci
    {
        public int Godina { get; set; }
        public decimal Prihodi { get; set; }
        public decimal Rashodi { get; set; }
        public decimal Gotovina { get; set; }
        public decimal PotrazKupci { get; set; }
        public decimal ObavDob { get; set; }
        public decimal Aktiva { get; set; }
        public decimal Pasiva { get; set; }
        public decimal KratkImovina { get; set; }
        public decimal KratkObav { get; set; }
        /// <summary>
        /// Get-only with a fixed length of 12, so callers can write into elements but cannot
        /// replace or resize the array.
        /// </summary>
        public decimal[] PrihodiMjesec { get; } = new decimal[12];
        public decimal[] RashodiMjesec { get; } = new decimal[12];
    }
}
