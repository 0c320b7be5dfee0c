using System;
using System.Threading;

namespace dorrador.Sys.Email.SendAsync
{
    /// <summary>
    /// Hebt den SynchronizationContext (ASP.NET) für die Dauer eines asynchronen Sendens auf und stellt ihn beim Dispose wieder her.
    /// </summary>
    public sealed class SynchronizationContextSwitcher : IDisposable
    {
        private readonly SynchronizationContext moOld;

        public SynchronizationContextSwitcher()
        {
            moOld = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(moOld);
        }
    }
}
