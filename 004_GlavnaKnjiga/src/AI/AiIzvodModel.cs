/*
 * Plain data holders for AI bank-statement import, with no logic of their own. AiIzvodPriprema
 * carries a statement's header, a suggested bank account and proposed rows of AiIzvodPredlogRed,
 * each with an account, an analytic type and code, and a debit or credit amount. AiIzvodPrenos
 * carries the header with a chosen bank account and rows of AiGridRed that add document date,
 * number and due date. Filling and checking these objects is left to the code that uses them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SqlClient;

namespace NorneRia.AI
{
    public class AiIzvodPredlogRed
    {
        public DateTime Datum { get; set; }
        public string Opis { get; set; }
        public decimal Iznos { get; set; }
        public string TipTransakcije { get; set; }
        public string Racun { get; set; }
        public string Konto { get; set; }
        public string TipAnalitike { get; set; }
        public int Analitika { get; set; }
        public string NazivAnalitike { get; set; }
        public decimal Duguje { get; set; }
        public decimal Potrazuje { get; set; }
    }

    public class AiIzvodPriprema
    {
        public bool Uspjesno { get; set; }
        public string Poruka { get; set; }
        public string Banka { get; set; }
        public string RacunFirme { get; set; }
        public string BrojIzvoda { get; set; }
        public DateTime DatumIzvoda { get; set; }
        public string PrijedlogKontaBanke { get; set; }
        public string Napomene { get; set; }
        /// <summary>
        /// Starts as an empty list, so rows can be added without a null check.
        /// </summary>
        public List<AiIzvodPredlogRed> Stavke { get; set; } = new List<AiIzvodPredlogRed>();
    }

    public class AiIzvodPrenos
    {
        public string Banka { get; set; }
        public string RacunFirme { get; set; }
        public string BrojIzvoda { get; set; }
        public DateTime DatumIzvoda { get; set; }
        public string KontoBanke { get; set; }
        public string Napomene { get; set; }
        /// <summary>
        /// Also starts empty, for the same reason as Stavke above.
        /// </summary>
        public List<AiGridRed> Redovi { get; set; } = new List<AiGridRed>();
    }

    public class AiGridRed
    {
        public string  Konto         { get; set; }
        public string  Tip           { get; set; }
        public int     Analitika     { get; set; }
        public string  NazivAnalitike{ get; set; }
        public decimal Duguje        { get; set; }
        public decimal Potrazuje     { get; set; }
        public DateTime DatumDok     { get; set; }
        public string  BrojDok       { get; set; }
        public string  Opis          { get; set; }
        public DateTime Valuta        { get; set; }
    }
}
