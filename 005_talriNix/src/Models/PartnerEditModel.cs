/*
 * Holds the editable fields of a partner and a municipality choice item. There is no logic: Tip
 * defaults to "K", every string starts empty, and the Naz fields are kept under their column
 * names.
 */
namespace talriNix.Models;

/// <summary>Komitent za izmjenu (dbo.Komitenti): PDV broj je u Naz3, JIB u PdvBroj.</summary>
public sealed class PartnerEditModel
{
    public string Tip { get; set; } = "K";
    public int Sifra { get; set; }
    public string Naz1 { get; set; } = "";
    public string Naz2 { get; set; } = "";
    public string Naz3 { get; set; } = "";
    public string Naz4 { get; set; } = "";
    public string Naz5 { get; set; } = "";
    public string Naz6 { get; set; } = "";
    public string Naz7 { get; set; } = "";
    public string Posta { get; set; } = "";
    public string PdvBroj { get; set; } = "";
    public bool PdvObveznik { get; set; }
    public string Konto { get; set; } = "";
    public string ProtuKonto { get; set; } = "";
    public string Mail { get; set; } = "";
    public int SifOpst { get; set; }
}

/// <summary>Opština za izbor (dbo.Opstine).</summary>
public sealed class MunicipalityItem
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
}
