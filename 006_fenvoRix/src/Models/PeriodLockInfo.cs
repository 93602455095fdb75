using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Stanje zaključavanja perioda u bazi.
/// </summary>
public sealed class PeriodLockInfo
{
    public DateTime? ZakljucanoDo { get; set; }
    public bool ImaPin { get; set; }
    public DateTime? Izmijenjeno { get; set; }
}
