using talriNix.Shared.AI;

namespace talriNix.Services;

/// <summary>Inbox rezultata AI čitanja troška poslanog s mobilnog uređaja (isti obrazac kao GK izvod).</summary>
public static class MobilniAiTrosakInbox
{
    private static readonly object Sync = new();
    private static AiTroskovRezultat? _zadnji;

    public static event EventHandler? Primljeno;

    /// <summary>Pamti rezultat i obavještava slušaoce.</summary>
    public static void Postavi(AiTroskovRezultat ai)
    {
        lock (Sync) _zadnji = ai;
        Primljeno?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Uzima (i briše) rezultat sa čekanja — nikada dvaput isti.</summary>
    public static AiTroskovRezultat? Preuzmi()
    {
        lock (Sync) { var r = _zadnji; _zadnji = null; return r; }
    }

    public static bool ImaNaCekanju { get { lock (Sync) return _zadnji != null; } }
}
