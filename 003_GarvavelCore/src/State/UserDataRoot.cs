using System;
using System.IO;

namespace Garvavel.Core.State
{
    /// <summary>
    /// The roots every part keeps its data under: the per-user AppData folder and the machine-wide
    /// ProgramData folder. A redirected root (tests) moves both under one folder and puts the
    /// registry off-limits, so nothing reaches the real user's data.
    /// </summary>
    public static class UserDataRoot
    {
        /// <summary>Test seam: null uses the real folders.</summary>
        internal static string Redirect;

        public static string AppData()
        {
            var r = Redirect;
            return r != null ? Path.Combine(r, "AppData") : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string CommonAppData()
        {
            var r = Redirect;
            return r != null ? Path.Combine(r, "ProgramData") : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>Guard before any registry access: throws while the data root is redirected.</summary>
        public static void RegistryAccess()
        {
            if (Redirect != null) throw new InvalidOperationException("registry is off-limits while the data root is redirected");
        }
    }
}
