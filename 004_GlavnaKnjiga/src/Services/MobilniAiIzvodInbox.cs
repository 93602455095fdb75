using System;
using NorneRia.AI;

namespace NorneRia.Services
{
    /// <summary>
    /// Inbox rezultata AI čitanja izvoda s mobilnog uređaja.
    /// </summary>
    public static class MobilniAiIzvodInbox
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds only the latest result. A newer Postavi replaces one that has not been taken.
        /// </summary>
        private static AiIzvodRezultat _zadnji;

        public static event EventHandler Primljeno;

        /// <summary>Pamti rezultat i obavještava slušaoce.</summary>
        public static void Postavi(AiIzvodRezultat ai)
        {
            lock (Sync) { _zadnji = ai; }
            // The local copy keeps the null check and the call consistent. Handlers run outside
            // the lock on the caller's thread.
            var h = Primljeno;
            if (h != null) h(null, EventArgs.Empty);
        }

        /// <summary>Uzima (i briše) rezultat sa čekanja — nikada dvaput isti.</summary>
        public static AiIzvodRezultat Preuzmi()
        {
            lock (Sync)
            {
                var r = _zadnji;
                _zadnji = null;
                return r;
            }
        }

        /// <summary>
        /// Only a snapshot: Preuzmi can still return null if another thread takes the result first.
        /// </summary>
        public static bool ImaNaCekanju { get { lock (Sync) return _zadnji != null; } }
    }
}
