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
}
