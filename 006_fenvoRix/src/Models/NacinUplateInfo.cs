/*
 * Payment method with id, name and cash flag; ToString returns only the name, so lists that show
 * the object display the name.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Podaci o načinu uplate.
/// </summary>
public sealed class NacinUplateInfo
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public bool Gotovinsko { get; set; }

    public override string ToString() => Naziv;
}
