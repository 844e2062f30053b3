/*
 * Provides interchangeable storage places for the trial record: a file, an HKCU registry value and
 * an in-memory slot, each with a Name, Read, Write and Delete plus a quiet read. The registry
 * place walks an ordered chain of backends, a direct Microsoft.Win32 one and then one that reaches
 * the mscorlib Registry type by reflection, and uses the first backend that does not throw.
 * TryReadQuiet tells an absent record (true, text null) apart from an unreachable place (false),
 * while Read returns null in both cases. When its guard is on, the registry place calls
 * UserDataRoot.RegistryAccess before touching the chain.
 */
using System;
using System.IO;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Garvavel.Core.Licensing
{
    /// <summary>
    /// A FILE location the trial consumable may live at.
    /// </summary>
    public sealed class TrialFilePlace : ITrialPlace, ITrialQuietRead
    {
        /// <summary>
        /// Evaluated on every call, so each operation resolves the location afresh; a throw from it
        /// is caught by Read, TryReadQuiet and Delete but reaches the caller from Write.
        /// </summary>
        private readonly Func<string> _path;

        public TrialFilePlace(string name, Func<string> path)
        {
            Name = name; _path = path;
        }

        public string Name { get; }

        /// <summary>
        /// Deliberately NOT routed through Read(), which logs on failure.
        /// </summary>
        public bool TryReadQuiet(out string text)
        {
            text = null;
            try
            {
                string p = _path();
                if (File.Exists(p)) text = File.ReadAllText(p, System.Text.Encoding.UTF8);
                // Reached whenever path resolution and the existence check succeed, so a missing
                // file yields true with text still null.
                return true;                       // absent IS an available place
            }
            catch { return false; }                 // unavailable — logs nothing
        }

        public string Read()
        {
            try
            {
                string p = _path();
                return File.Exists(p) ? File.ReadAllText(p, System.Text.Encoding.UTF8) : null;
            }
            catch (Exception ex) { LicDiag.Err("trial", "place_read",
                Garvavel.Core.Diagnostics.DiagReason.trial_place_failed, ex); return null; }
        }

        public void Write(string text)
        {
            string p = _path();
            // Creates the parent folder so a first write succeeds; nothing in Write catches, so
            // any I/O failure reaches the caller unlogged.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            // UTF8Encoding(false): written without a BOM.
            System.IO.File.WriteAllText(p, text, new System.Text.UTF8Encoding(false));
        }

        public void Delete()
        {
            try { string p = _path(); if (File.Exists(p)) File.Delete(p); }
            catch (Exception ex) { LicDiag.Err("trial", "place_delete",
                Garvavel.Core.Diagnostics.DiagReason.trial_place_failed, ex); }
        }
    }

    /// <summary>
    /// The HKCU registry place for the trial consumable.
    /// </summary>
    public sealed class TrialRegistryPlace : ITrialPlace, ITrialQuietRead
    {
        internal const string Key = @"Software\Garvavel";
        internal const string Value = "Trial";

        private readonly ITrialRegistryBackend[] _chain;
        private readonly bool _guard;

        /// <summary>Direct first, mscorlib next in the chain.</summary>
        public TrialRegistryPlace()
            : this(new ITrialRegistryBackend[]
            {
                new DirectRegistryBackend(),
                new MscorlibRegistryBackend(),
            })
        { }

        /// <summary>The chain is INJECTABLE, so tests can supply failing backends.</summary>
        public TrialRegistryPlace(ITrialRegistryBackend[] chain, bool guard = true)
        {
            // A null chain is rejected, but an empty one is accepted: Read then returns null,
            // TryReadQuiet false, Write throws InvalidOperationException and Delete does nothing.
            _chain = chain ?? throw new ArgumentNullException(nameof(chain));
            _guard = guard;
        }

        /// <summary>The names of the DEFAULT chain's backends.</summary>
        public static string[] DefaultBackendNames
        {
            // New instances are built only to read their names, in the same order as the default
            // constructor's chain.
            get { return new[] { new DirectRegistryBackend().Name, new MscorlibRegistryBackend().Name }; }
        }

        public string Name { get { return "hkcu"; } }

        public string Read()
        {
            if (_guard) UserDataRoot.RegistryAccess();
            foreach (var b in _chain)
            {
                // The first backend that returns without throwing wins, even with null, so an
                // absent value seen by the direct backend ends the search and mscorlib is not
                // asked.
                try { return b.Read(); }
                catch { continue; }
            }
            return null;
        }

        /// <summary>Absent IS available (returns true with text = null); an
        /// unavailable slot returns FALSE.</summary>
        public bool TryReadQuiet(out string text)
        {
            text = null;
            // A failing guard gives false here instead of propagating as it does from Read, Write
            // and Delete.
            if (_guard) { try { UserDataRoot.RegistryAccess(); } catch { return false; } }
            foreach (var b in _chain)
            {
                try { text = b.Read(); return true; }
                catch { continue; }             // this backend broke — try the next
            }
            return false;                       // no backend could answer
        }

        public void Write(string text)
        {
            if (_guard) UserDataRoot.RegistryAccess();
            // Only the last backend's exception is kept. Example: direct throws
            // UnauthorizedAccessException, mscorlib throws TargetInvocationException; the latter
            // is logged and thrown.
            Exception last = null;
            foreach (var b in _chain)
            {
                try { b.Write(text); return; }
                catch (Exception ex) { last = ex; }
            }
            LicDiag.Err("trial", "place_write",
                Garvavel.Core.Diagnostics.DiagReason.trial_place_all_failed, last);
            throw last ?? new InvalidOperationException("no registry backend");
        }

        public void Delete()
        {
            if (_guard) UserDataRoot.RegistryAccess();
            foreach (var b in _chain)
            {
                // Stops after the first backend that succeeds; if every backend throws, Delete
                // returns silently and logs nothing, unlike Write.
                try { b.Delete(); return; }
                catch { continue; }
            }
        }
    }

    /// <summary>
    /// The DIRECT registry path — static calls, no late binding. The first link of
    /// TrialRegistryPlace's default chain.
    /// </summary>
    public sealed class DirectRegistryBackend : ITrialRegistryBackend
    {
        public string Name { get { return "direct"; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Read()
        {
            // Each backend calls RegistryAccess itself, so the check runs even when the place's
            // guard is off.
            UserDataRoot.RegistryAccess();
            using (var key = Registry.CurrentUser.OpenSubKey(TrialRegistryPlace.Key))
                return key?.GetValue(TrialRegistryPlace.Value) as string;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(string text)
        {
            UserDataRoot.RegistryAccess();
            // CreateSubKey creates the key when missing; the value is stored as a plain string.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TrialRegistryPlace.Key))
                key.SetValue(TrialRegistryPlace.Value, text, RegistryValueKind.String);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Delete()
        {
            UserDataRoot.RegistryAccess();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TrialRegistryPlace.Key, true))
            {
                if (key == null) return;
                // False means a value that is already gone is not an error.
                key.DeleteValue(TrialRegistryPlace.Value, false);
            }
        }
    }

    /// <summary>
    /// The registry path through the mscorlib copy of Microsoft.Win32.Registry,
    /// reached by reflection.
    /// </summary>
    public sealed class MscorlibRegistryBackend : ITrialRegistryBackend
    {
        private const string Mscorlib =
            ", mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        private const string FullKey = @"HKEY_CURRENT_USER\" + TrialRegistryPlace.Key;

        public string Name { get { return "mscorlib"; } }

        private static Type Registry()
        {
            UserDataRoot.RegistryAccess();
            // throwOnError is true, so a missing type raises an exception that the place's chain
            // catches before moving on.
            return Type.GetType("Microsoft.Win32.Registry" + Mscorlib, true);
        }

        public string Read()
        {
            // A missing method would fail at Invoke, and registry errors arrive wrapped in
            // TargetInvocationException; both end in the chain's catch.
            return Registry().GetMethod("GetValue",
                    new[] { typeof(string), typeof(string), typeof(object) })
                .Invoke(null, new object[] { FullKey, TrialRegistryPlace.Value, null }) as string;
        }

        public void Write(string text)
        {
            // The value-kind enum comes from the same mscorlib so the four-parameter SetValue
            // overload matches, and Enum.Parse supplies its String member.
            Type kind = Type.GetType("Microsoft.Win32.RegistryValueKind" + Mscorlib, true);
            Registry().GetMethod("SetValue",
                    new[] { typeof(string), typeof(string), typeof(object), kind })
                .Invoke(null, new object[] { FullKey, TrialRegistryPlace.Value, text,
                                             Enum.Parse(kind, "String") });
        }

        public void Delete()
        {
            // The static Registry type offers GetValue and SetValue but no value deletion, so the
            // key is opened writable through CurrentUser instead.
            object hkcu = Registry().GetField("CurrentUser")
                                    .GetValue(null);
            object key = hkcu.GetType().GetMethod("OpenSubKey",
                                new[] { typeof(string), typeof(bool) })
                             .Invoke(hkcu, new object[] { TrialRegistryPlace.Key, true });
            // No key means no value to delete.
            if (key == null) return;
            // The reflected key is disposed in the finally block even when DeleteValue throws.
            try
            {
                key.GetType().GetMethod("DeleteValue", new[] { typeof(string), typeof(bool) })
                   .Invoke(key, new object[] { TrialRegistryPlace.Value, false });
            }
            finally { (key as IDisposable)?.Dispose(); }
        }
    }

    /// <summary>IN-MEMORY place — tests.</summary>
    public sealed class TrialMemoryPlace : ITrialPlace, ITrialQuietRead
    {
        private string _text;
        public TrialMemoryPlace(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Quiet reads always succeed here; Denied only affects Write.
        /// </summary>
        public bool TryReadQuiet(out string text) { text = _text; return true; }   // memory is always available

        /// <summary>When true, Write throws — simulates denied access.</summary>
        public bool Denied { get; set; }

        public string Read() => _text;
        public void Write(string text)
        {
            // Throws before assigning, so the stored text stays unchanged.
            if (Denied) throw new UnauthorizedAccessException(Name);
            _text = text;
        }
        public void Delete() => _text = null;
        /// <summary>
        /// Bypasses Denied, letting tests seed a value directly.
        /// </summary>
        public void Set(string text) => _text = text;
    }
}
