/*
 * Holds the values of one imported row as plain settable properties of text, whole-number, decimal
 * and date type.
 */
using ClosedXML.Excel;
using System;
using System.Windows.Forms;

namespace OsnovnaSredstva.Forms;

/// <summary>
/// Nothing is checked on assignment, so unset strings stay null, numbers stay zero, and DatumNab
/// stays DateTime.MinValue.
/// </summary>
public class OSImportRed
{
    public string InvBroj { get; set; }
    public string Naziv { get; set; }
    public int GrupaID { get; set; }
    public decimal Stopa { get; set; }
    public DateTime DatumNab { get; set; }
    public decimal NabavnaVr { get; set; }
    public decimal IspravkaVr { get; set; }
    public string Lokacija { get; set; }
}
