/*
 * Declares plain data holders for three kinds of scan result: AiRezultat with invoice lines and
 * quota figures, AiTroskovRezultat with cost lines, and AiIzvodRezultat with statement
 * transactions. Each result class pairs an Uspjeh flag and a Poruka text with the extracted data.
 * Its item list starts empty, so callers can enumerate it at once. Dobavljac and Faktura have no
 * initializer and stay null until assigned. The only computed member is CijenaZaKalkulaciju on
 * AiStavka; everything else is stored as set.
 */
using System;
using System.Collections.Generic;

namespace NorneRia.AI
{
    /// <summary>
    /// String properties default to empty, so an unfilled supplier reads as blank text, not null.
    /// </summary>
    public class AiDobavljac
    {
        public string Naziv   { get; set; } = "";
        public string Adresa  { get; set; } = "";
        public string Idb     { get; set; } = "";   // ID broj
        public string Pdv     { get; set; } = "";   // PDV broj
    }

    public class AiZaglavljeFakture
    {
        public string    Broj        { get; set; } = "";
        /// <summary>
        /// Dates are nullable, so a date the source did not provide stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? Datum       { get; set; }
        public DateTime? DatumValute { get; set; }
        public decimal   UkupnoBezPdv{ get; set; }
        public decimal   UkupnoPdv   { get; set; }
        public decimal   UkupnoSaPdv { get; set; }
    }

    /// <summary>
    /// CijenaZaKalkulaciju takes CijenaNakonRabata when it is above zero and otherwise
    /// CijenaBezPdv. With CijenaBezPdv 10 and CijenaNakonRabata 0 it gives 10; with
    /// CijenaNakonRabata 9 it gives 9. RabatProcenat is not applied by it.
    /// </summary>
    public class AiStavka
    {
        public int    RedniBroj      { get; set; }
        public string Naziv          { get; set; } = "";
        public string Barkod         { get; set; } = "";
        public string SifraDobavljaca{ get; set; } = "";
        public decimal Kolicina      { get; set; }
        /// <summary>
        /// Jm defaults to "kom" and PdvStopa to 17 when a line sets neither.
        /// </summary>
        public string  Jm            { get; set; } = "kom";
        public decimal CijenaBezPdv  { get; set; }
        public decimal RabatProcenat { get; set; }
        public decimal CijenaNakonRabata { get; set; }
        public decimal PdvStopa      { get; set; } = 17m;
        public decimal IznosBezPdv   { get; set; }

        // Unit cost za kalkulaciju = cijena bez PDV nakon rabata
        public decimal CijenaZaKalkulaciju =>
            CijenaNakonRabata > 0 ? CijenaNakonRabata : CijenaBezPdv;
    }

    public class AiRezultat
    {
        public bool    Uspjeh      { get; set; }
        public string  Kod         { get; set; } = "";
        public string  Poruka      { get; set; } = "";

        public AiDobavljac     Dobavljac { get; set; }
        public AiZaglavljeFakture Faktura { get; set; }
        public List<AiStavka>  Stavke    { get; set; } = new List<AiStavka>();

        public string Napomene { get; set; } = "";
        public string Model    { get; set; } = "";
        public string Paket    { get; set; } = "";
        public int    TrajanjeMs { get; set; }

        public int  Potroseno   { get; set; }   // tačno koliko je potrošeno OVOM skeniranjem
        public int  BrojStrana  { get; set; }   // 1 za sliku, N za PDF
        public int  Limit       { get; set; }   // dnevni limit
        public int? Preostalo   { get; set; }   // null = neograničen
        public bool PrekoKvote  { get; set; }   // skeniranje odbijeno zbog kvote
    }

    // ── Troškovi ─────────────────────────────────────────────

    public class AiStavkaTroska
    {
        public string  Opis      { get; set; } = "";
        public decimal IznosSaPdv{ get; set; }
        /// <summary>
        /// Cost lines default to a rate of 17 and to category "OSTALO", the same rate default as
        /// AiStavka.
        /// </summary>
        public decimal PdvStopa  { get; set; } = 17m;
        public string  Kategorija{ get; set; } = "OSTALO";
    }

    public class AiTroskovRezultat
    {
        public bool    Uspjeh     { get; set; }
        public string  Poruka     { get; set; } = "";
        public AiDobavljac        Dobavljac { get; set; }
        public AiZaglavljeFakture Faktura   { get; set; }
        public List<AiStavkaTroska> Stavke  { get; set; } = new List<AiStavkaTroska>();
        public string  Napomene   { get; set; } = "";
        public string  Model      { get; set; } = "";
        public int     TrajanjeMs { get; set; }
    }

    // ── Bankovni izvod ────────────────────────────────────────

    public class AiTransakcija
    {
        public DateTime? Datum    { get; set; }
        public decimal   Iznos    { get; set; }
        public string    Opis     { get; set; } = "";
        /// <summary>
        /// Tip defaults to "UPLATA" when a transaction sets no type.
        /// </summary>
        public string    Tip      { get; set; } = "UPLATA";
        public string    Racun    { get; set; } = "";
    }

    public class AiIzvodRezultat
    {
        public bool    Uspjeh       { get; set; }
        public string  Poruka       { get; set; } = "";
        public string  Banka        { get; set; } = "";
        public string  RacunFirme   { get; set; } = "";
        public string  BrojIzvoda   { get; set; } = "";
        /// <summary>
        /// Balances are stored as given; nothing here checks that PocetnoStanje plus the
        /// transactions equals KrajnjeStanje.
        /// </summary>
        public DateTime? DatumIzvoda{ get; set; }
        public decimal PocetnoStanje{ get; set; }
        public decimal KrajnjeStanje{ get; set; }
        public List<AiTransakcija> Transakcije { get; set; } = new List<AiTransakcija>();
        public string  Napomene     { get; set; } = "";
        public string  Model        { get; set; } = "";
        public int     TrajanjeMs   { get; set; }
    }
}
