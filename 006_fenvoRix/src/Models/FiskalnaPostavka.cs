/*
 * Holds the fiscal device settings for one object: the automatic flag, the selected system, VAT
 * status, company JIB, and connection values for three kinds of device. The Tring-prefixed
 * properties hold a URL and operator credentials. The Config-prefixed properties hold a COM port
 * or folder mode and three group codes. The Ofs-prefixed properties hold a host, port, API key and
 * three labels. Nothing in this class checks these values or chooses between the three groups.
 */
namespace FinansWpf.Models
{
    public sealed class FiskalnaPostavka
    {
        public bool Automatski { get; set; }
        public string TipObj { get; set; } = "M";
        public int SifObj { get; set; } = 1;
        /// <summary>
        /// A new instance has Sistem set to NEMA and points at object M1.
        /// </summary>
        public string Sistem { get; set; } = "NEMA";
        public bool PdvObveznik { get; set; } = true;
        public string FirmaJib { get; set; } = "";
        public string TringUrl { get; set; } = "http://localhost:8085";
        public string TringOperator { get; set; } = "0";
        public string TringLozinka { get; set; } = "0";
        public string ConfigNacin { get; set; } = "COM";
        public string ConfigComPort { get; set; } = "COM1";
        public string ConfigFolder { get; set; } = "";
        /// <summary>
        /// These three group codes and the three Ofs labels below use matching suffixes, one for
        /// each tax case.
        /// </summary>
        public string ConfigGrupaPuna { get; set; } = "1";
        public string ConfigGrupaOslobodjeno { get; set; } = "1";
        public string ConfigGrupaNijeObveznik { get; set; } = "1";
        public string OfsHost { get; set; } = "127.0.0.1";
        public string OfsPort { get; set; } = "4566";
        public string OfsApiKljuc { get; set; } = "";
        public string OfsLabelaPuna { get; set; } = "";
        public string OfsLabelaOslobodjeno { get; set; } = "";
        public string OfsLabelaNijeObveznik { get; set; } = "";
    }
}
