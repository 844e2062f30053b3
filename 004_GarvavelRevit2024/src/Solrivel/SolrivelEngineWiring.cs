/*
 * Registers a token source with the engine sign-in, built around the desktop executable. It
 * returns false when no executable is found or when any step throws; a throw is logged by its type
 * name only.
 */
using System;

namespace Garvavel.Revit2024.Solrivel
{
    internal static class SolrivelEngineWiring
    {
        public static bool RegisterBroker(string? addinDir, Func<string, bool>? exists = null,
            Func<string, VitSchedules.Core.Ai.Providers.ITokenSource>? create = null)
        {
            try
            {
                string? exe = SolrivelDesktopApp.Find(addinDir, exists);
                if (exe is null) return false;
                // The factory can be passed in; by default the executable path is wrapped in a
                // desktop broker token source.
                var source = (create ?? (p => new VitSchedules.Core.Ai.Providers.DesktopBrokerTokenSource(p)))(exe);
                VitSchedules.Core.Ai.Providers.EngineSignIn.Register(source);
                return true;
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("register_failed", "engine_broker", ex.GetType().Name);
                return false;
            }
        }
    }
}
