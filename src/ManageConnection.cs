using Renmenia.Globals;

namespace Renmenia
{
    /// <summary>
    /// Leaves no system proxy pointing at a core that is about to end.
    /// </summary>
    internal static class ManageConnection
    {
        internal static void WhenCloseDisconnect()
        {
            try { new SysProxy().RemoveProxy(); } catch { }
            // Waits at most 3 s, so a slow stop cannot hold up the exit.
            try { Global.ConnectWindow?.StopConnectionCoreAsync(Global.ConnectRequestId).Wait(3000); } catch { }
        }
    }
}
