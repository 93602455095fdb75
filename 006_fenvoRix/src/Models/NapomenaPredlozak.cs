/*
 * Note template with an id, a short name and the full text.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace FinansWpf.Models;

/// <summary>
/// Predložak napomene globalne šifarnika.
/// </summary>
public sealed class NapomenaPredlozak
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public string Tekst { get; set; } = "";
    /// <summary>
    /// Shows the name, falling back to the full text when the name is null, empty or whitespace.
    /// </summary>
    public string Prikaz => string.IsNullOrWhiteSpace(Naziv) ? Tekst : Naziv;
}
