/*
 * Enum listing three sources: base, total, or VAT amount.
 */
namespace FinansWpf.Services;

public enum PdvTroskaIzvor
{
    Osnovica,
    Ukupno,
    Pdv
}
