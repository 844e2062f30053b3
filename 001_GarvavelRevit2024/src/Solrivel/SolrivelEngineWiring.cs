using System;
using Garvavel.Core.Dwg.Engine;
using VitSchedules.Core.Ai.Providers;

namespace Garvavel.Revit2024.Solrivel
{
    internal static class SolrivelEngineWiring
    {
        /// <summary>
        /// Registers a token source backed by the desktop companion with the engine sign-in.
        /// False when the companion is not found or registration fails (logged).
        /// </summary>
        public static bool RegisterBroker(string addinDir,
            Func<string, bool> exists = null,
            Func<string, ITokenSource> create = null)
        {
            try
            {
                var exe = SolrivelDesktopApp.Find(addinDir, exists);
                if (exe == null) return false;                 // no companion reachable
                var source = create != null
                    ? create(exe)
                    : new DesktopBrokerTokenSource(exe);
                // Runs only once the companion EXE has been found.
                EngineSignIn.Register(source);
                return true;
            }
            catch (Exception ex)
            {
                // Here the code comes first, with the area as a token, which is the opposite order
                // to the engine_watch lines.
                SolrivelHostLog.Write("register_failed", "engine_broker", ex.GetType().Name);
                return false;
            }
        }

    }
}
