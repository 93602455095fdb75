/*
 * Holds the outcome and messages of an update for one database and joins them into multi-line
 * display text.
 */
namespace talriNix.Services;

public sealed class DatabaseUpdateResult
{
    public bool Success { get; set; }
    public string Database { get; set; } = "";
    public List<string> Messages { get; } = new();
    public bool NeedsConfiguration { get; set; }

    public string ToDisplayText()
    {
        // The database name comes first, followed by an empty line that separates it from the
        // messages.
        var lines = new List<string> { $"Baza: {Database}", "" };
        lines.AddRange(Messages);
        // When set, a blank line and a fixed note are appended after the messages.
        if (NeedsConfiguration)
        {
            lines.Add("");
            lines.Add("Napomena: šifre 43/44 postoje, ali konto može biti prazno dok ga administrator ne izabere u Podešenjima automatskog knjiženja.");
        }
        return string.Join(Environment.NewLine, lines);
    }
}
