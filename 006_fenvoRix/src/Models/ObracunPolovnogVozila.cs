namespace FinansWpf.Models;

/// <summary>
/// Rezultat obračuna prodaje polovnog vozila.
/// </summary>
public sealed record ObracunPolovnogVozila(
    decimal Naplata,
    decimal Otkup,
    decimal KnjigovodstvenaNc,
    decimal BrutoRazlika,
    decimal PoreskaOsnovica,
    decimal Pdv,
    decimal PrihodBezPdv,
    decimal RezultatPoslijeTroskova);
