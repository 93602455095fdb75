namespace talriNix.Services;

/// <summary>Vrste materijalnih dokumenata (DokumentMaterijal.TIPDOK).</summary>
public static class MaterialDocumentTypes
{
    public static readonly IReadOnlyList<(int Id, string Name)> All = new[]
    {
        (0, "Početno stanje"), (1, "Ulaz materijala"), (2, "Povrat iz proizvodnje"), (3, "Višak materijala"),
        (4, "Ispravka vrijednosti"), (51, "Izlaz materijala"), (52, "Povrat dobavljaču"), (53, "Otpis / manjak"),
        (81, "Izlaz po radnom nalogu"), (101, "Faktura materijala")
    };

    public static string Name(int tipDok) => All.FirstOrDefault(x => x.Id == tipDok).Name ?? $"Dokument {tipDok}";

    /// <summary>Smjer stavki na kartici (MULT): ulazi +1, izlazi -1; ispravka vrijednosti (4) ne mijenja količinu.</summary>
    public static int Mult(int tipDok) => tipDok == 4 ? 0 : tipDok >= 50 ? -1 : 1;

    /// <summary>Izlaz po radnom nalogu i faktura nastaju u svojim tokovima i ne unose se ručno.</summary>
    public static bool IsReadonly(int tipDok) => tipDok is 81 or 101;
}
