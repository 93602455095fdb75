/*
 * Declares a three-member enum with explicit values zero through two.
 */
namespace FinansWpf.Services;

public enum PdvTroskaIzvor
{
    /// <summary>
    /// Zero is also the value of any unassigned field of this type.
    /// </summary>
    Osnovica = 0,
    Ukupno = 1,
    Pdv = 2,
}
