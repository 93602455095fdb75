/*
 * Holds a goods document header and its items; a new instance defaults to type IZD, today's date,
 * an empty document number and an empty item list.
 */
using System;
using System.Collections.Generic;

namespace FinansWpf.Models;

public class RobniDokument
{
    public string TipDok { get; set; } = "IZD";
    public DateTime Datum { get; set; } = DateTime.Today;
    public string BrojDok { get; set; } = "";
    public int SifObj { get; set; }
    public string? NazObj { get; set; }

    public int? VezaTip { get; set; }
    public int? VezaBroj { get; set; }

    public bool? ZT { get; set; }
    public bool FakturaSaTK { get; set; }

    public int? BrojTK { get; set; }

    public List<RobniStavka> Stavke { get; set; } = new();
}
