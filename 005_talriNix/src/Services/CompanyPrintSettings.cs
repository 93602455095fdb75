/*
 * Holds a company's print settings as settable properties with defaults and no logic: a top and
 * bottom image with size and margin values, two day counts and company text fields.
 */
using System.Windows;
using Imaging = System.Windows.Media.Imaging;
using talriNix.Models;

using Microsoft.Data.SqlClient;

namespace talriNix.Services
{
    // ---------------------------------------------------------------------
    // CompanyPrintSettings
    // ---------------------------------------------------------------------
    public sealed class CompanyPrintSettings
    {
        // -------------------------------------------------
        // MEMORANDUM (IZVJEŠTAJI / REPORTS)
        // -------------------------------------------------
        public bool KoristiMemorandum { get; set; } = true;

        /// <summary>
        /// Has no initializer, so it stays null until assigned, even though KoristiMemorandum
        /// defaults to true.
        /// </summary>
        public byte[] Memorandum { get; set; }
        public string MemorandumNaziv { get; set; } = "";

        public int MemorandumVisina { get; set; } = 220;

        /// <summary>
        /// Nothing in this class checks the range of this or the other int values, so any int can
        /// be stored.
        /// </summary>
        public int MemorandumNacin { get; set; } = 1;

        public int MemorandumSirinaPct { get; set; } = 95;

        public bool MemorandumZadrziProporcije { get; set; } = true;

        public int MemorandumMarginaL { get; set; } = 0;
        public int MemorandumMarginaR { get; set; } = 0;


        // -------------------------------------------------
        // MEMORANDUM DOLJE (PEČAT / POTPIS) (IZVJEŠTAJI / REPORTS)
        // -------------------------------------------------
        public bool KoristiMemorandumDolje { get; set; } = false;

        /// <summary>
        /// Also null until assigned. This group mirrors the top one but starts disabled, and its
        /// height defaults to 180 instead of 220.
        /// </summary>
        public byte[] MemorandumDolje { get; set; }
        public string MemorandumDoljeNaziv { get; set; } = "";

        public int MemorandumDoljeVisina { get; set; } = 180;
        public int MemorandumDoljeNacin { get; set; } = 1;
        public int MemorandumDoljeSirinaPct { get; set; } = 95;

        public bool MemorandumDoljeZadrziProporcije { get; set; } = true;

        public int MemorandumDoljeMarginaL { get; set; } = 0;
        public int MemorandumDoljeMarginaR { get; set; } = 0;


        /// <summary>
        /// Both day counts default to 30 and are set independently.
        /// </summary>
        public int RokKupciDana { get; set; } = 30;
        public int RokDobavljaciDana { get; set; } = 30;

        /// <summary>
        /// The text fields start as empty strings, so they are non-null unless a caller assigns
        /// null.
        /// </summary>
        public string Naziv { get; set; } = "";
        public string Adresa { get; set; } = "";
        public string Mjesto { get; set; } = "";
        public string Jib { get; set; } = "";
        public string PdvBroj { get; set; } = "";
        public string Telefon { get; set; } = "";
        public string ZiroRacun { get; set; } = "";
        public string Banka { get; set; } = "";
        public string Dodatno1 { get; set; } = "";
        public string Dodatno2 { get; set; } = "";
    }
}
