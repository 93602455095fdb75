/*
 * Holds a single pending AI result behind a lock. Postavi replaces any unread result and raises
 * Primljeno, Preuzmi takes the result and clears it, and Pogledaj only reads it.
 */
using System;
using talriNix.Shared.AI;

namespace FinansWpf.Services;

public static class MobilniAiInbox
{
    private static readonly object Sync = new();
    private static AiRezultat _zadnji;

    public static event Action Primljeno;

    public static void Postavi(AiRezultat rezultat)
    {
        lock (Sync)
        {
            _zadnji = rezultat;
        }

        // The event fires outside the lock, on the thread that called Postavi.
        Primljeno?.Invoke();
    }

    public static bool ImaNaCekanju
    {
        get
        {
            lock (Sync)
            {
                return _zadnji != null;
            }
        }
    }

    public static AiRezultat Preuzmi()
    {
        lock (Sync)
        {
            var ret = _zadnji;
            _zadnji = null;
            return ret;
        }
    }

    public static AiRezultat Pogledaj()
    {
        lock (Sync)
        {
            return _zadnji;
        }
    }
}
