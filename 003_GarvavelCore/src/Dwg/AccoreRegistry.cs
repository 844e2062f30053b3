/*
 * Finds AutoCAD installs by reading the local machine registry and returns one AccoreInstall per
 * release/profile key found. Read first tries the ordinary registry API, then the same walk done
 * through reflection, and if both throw it logs a diagnostic and returns an empty list. LastSource
 * records which route produced the last result, so it is only meaningful after a Read call. Both
 * walks visit the 64-bit view before the 32-bit one and send every entry through Add, which drops
 * repeats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Garvavel.Core.Diagnostics;
using Microsoft.Win32;

namespace Garvavel.Core.Dwg
{
    public static class AccoreRegistry
    {
        private const string Root = @"SOFTWARE\Autodesk\AutoCAD";

        public static List<AccoreInstall> Read()
        {
            // Keeps only the exception type name from the direct attempt, so the later LastSource
            // strings can say why the fallback ran.
            string directFail = null;
            try
            {
                var fromDirect = ReadDirect();
                // LastSource is set only after ReadDirect returns, so a throw partway through the
                // walk leaves no partial result behind.
                LastSource = "direct";
                return fromDirect;
            }
            catch (Exception direct)
            {
                directFail = direct.GetType().Name;
            }

            try
            {
                var fromMscorlib = ReadViaMscorlib();
                LastSource = "mscorlib(direct:" + directFail + ")";
                return fromMscorlib;
            }
            catch (Exception fail)
            {
                LastSource = "none(direct:" + directFail + " mscorlib:" + fail.GetType().Name + ")";
                // The diagnostic is raised only when both routes have failed, and it carries the
                // second exception.
                Diag.Error("fix_text", "resolve", DiagReason.accore_registry_unreadable, fail);
                // An empty list rather than null lets callers iterate without a check, but it
                // cannot be told apart from "no installs" except through LastSource.
                return new List<AccoreInstall>();
            }
        }

        // HKLM\...\AutoCAD -> every release key starting with R/r ->
        // profile keys starting with "ACAD-" -> AcadLocation/ProductName.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<AccoreInstall> ReadDirect()
        {
            var results = new List<AccoreInstall>();
            // Both views are walked in turn. An install visible in both views produces identical
            // entries, and Add keeps only the first, which comes from the 64-bit view.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey hklmAll = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey autocad = hklmAll.OpenSubKey(Root, false))
            {
                // OpenSubKey returns null for an absent key; a using on null skips Dispose, and
                // the continue still disposes hklmAll.
                if (autocad == null) continue;
                foreach (string releaseName in autocad.GetSubKeyNames())
                {
                    // The empty-name check comes first because the next test indexes the first
                    // character.
                    if (releaseName.Length == 0 || (releaseName[0] != 'R' && releaseName[0] != 'r')) continue;
                    using (RegistryKey release = autocad.OpenSubKey(releaseName, false))
                    {
                        if (release == null) continue;
                        foreach (string profileName in release.GetSubKeyNames())
                        {
                            if (!profileName.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)) continue;
                            using (RegistryKey prof = release.OpenSubKey(profileName, false))
                            {
                                if (prof == null) continue;
                                // A missing value makes GetValue return null, and the as-cast
                                // turns any non-string value into null too, so Location and
                                // ProductName may be null.
                                Add(results, new AccoreInstall(
                                    release: releaseName,
                                    keyName: profileName,
                                    location: prof.GetValue("AcadLocation") as string,
                                    productName: prof.GetValue("ProductName") as string));
                            }
                        }
                    }
                }
            }
            return results;
        }

        // Fallback: the same walk, done through reflection on mscorlib's registry types.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<AccoreInstall> ReadViaMscorlib()
        {
            // throwOnError is true, so a type that cannot be loaded throws here and Read reports
            // the reflection route as failed.
            Type rkType = Type.GetType("Microsoft.Win32.RegistryKey, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
            Type hiveType = Type.GetType("Microsoft.Win32.RegistryHive, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
            Type viewType = Type.GetType("Microsoft.Win32.RegistryView, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);

            // GetMethod returns null when no overload matches; the first Invoke on it then throws,
            // and Read catches that.
            MethodInfo openBaseKey = rkType.GetMethod("OpenBaseKey", new[] { hiveType, viewType });
            MethodInfo openSubKey = rkType.GetMethod("OpenSubKey", new[] { typeof(string) });
            MethodInfo getSubKeyNames = rkType.GetMethod("GetSubKeyNames", Type.EmptyTypes);
            MethodInfo getValue = rkType.GetMethod("GetValue", new[] { typeof(string) });

            // -2147483646 = 0x80000002 = HKEY_LOCAL_MACHINE
            object hive = Enum.ToObject(hiveType, -2147483646);
            var results = new List<AccoreInstall>();
            foreach (int viewVal in new[] { 256, 512 })  // 64-bit view, then 32-bit
            {
                // OpenBaseKey is static, so it is invoked with a null target.
                object hklmAll = openBaseKey.Invoke(null, new[] { hive, Enum.ToObject(viewType, viewVal) });
                if (hklmAll == null) continue;
                // If the object is not IDisposable, the cast yields null and the using does
                // nothing.
                using (hklmAll as IDisposable)
                {
                    object autocad = openSubKey.Invoke(hklmAll, new object[] { Root });
                    if (autocad == null) continue;
                    using (autocad as IDisposable)
                    {
                        // GetSubKeyNames comes back as object from Invoke and is cast to string[]
                        // for the loop.
                        foreach (string releaseName in (string[])getSubKeyNames.Invoke(autocad, null))
                        {
                            if (releaseName.Length == 0 || (releaseName[0] != 'R' && releaseName[0] != 'r')) continue;
                            object release = openSubKey.Invoke(autocad, new object[] { releaseName });
                            if (release == null) continue;
                            using (release as IDisposable)
                            {
                                foreach (string profileName in (string[])getSubKeyNames.Invoke(release, null))
                                {
                                    if (!profileName.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)) continue;
                                    object prof = openSubKey.Invoke(release, new object[] { profileName });
                                    if (prof == null) continue;
                                    using (prof as IDisposable)
                                        Add(results, new AccoreInstall(
                                            release: releaseName,
                                            keyName: profileName,
                                            location: getValue.Invoke(prof, new object[] { "AcadLocation" }) as string,
                                            productName: getValue.Invoke(prof, new object[] { "ProductName" }) as string));
                                }
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Two entries match when Release, KeyName and Location are equal ignoring case;
        /// ProductName is not compared. The first entry added wins, and the scan is linear over the
        /// list. For example, R24.0\ACAD-4101 with the same location seen in both views is kept
        /// once.
        /// </summary>
        private static void Add(List<AccoreInstall> list, AccoreInstall inst)
        {
            foreach (AccoreInstall e in list)
                if (string.Equals(e.Release, inst.Release, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.KeyName, inst.KeyName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Location, inst.Location, StringComparison.OrdinalIgnoreCase))
                    return;
            list.Add(inst);
        }

        /// <summary>Which path produced the last Read(): "direct",
        ///   "mscorlib(direct:ExceptionType)", or "none(...)".</summary>
        public static string LastSource { get; private set; } = "";
    }

    /// <summary>
    /// Immutable carrier for one registry profile entry; Location and ProductName may be null.
    /// </summary>
    public sealed class AccoreInstall
    {
        public string Release { get; }
        public string KeyName { get; }
        public string Location { get; }
        public string ProductName { get; }
        public AccoreInstall(string release, string keyName, string location, string productName)
        {
            Release = release; KeyName = keyName; Location = location; ProductName = productName;
        }
    }
}
