using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvavel.Core.Io;
using Garvavel.Core.State;

namespace Garvavel.Core.Fonts
{
    /// <summary>
    /// Writes Revit shxfontmap.txt using the "managed block" pattern.
    /// Unmanaged lines are kept; only the GARVAVEL managed block is updated,
    /// and key-driven remove uses the same block.
    /// </summary>
    public sealed class ShxFontMapWriter
    {
        private const string ManagedMarkerHeader = "# garvavel-managed-begin";
        private const string ManagedMarkerFooter = "# garvavel-managed-end";
        private const string ManagedKeyPrefix = "# garvavel-managed-key:";

        /// <summary>
        /// Revit version used by <see cref="DefaultMapPath()"/>.
        /// </summary>
        public static string HostRevitVersion { get; set; } = "2024";

        /// <summary>
        /// <c>%AppData%\Autodesk\Revit\Autodesk Revit &lt;version&gt;\shxfontmap.txt</c>.
        /// </summary>
        public static string MapPathForVersion(string revitVersion)
        {
            if (string.IsNullOrWhiteSpace(revitVersion))
            {
                throw new ArgumentException("Revit version is required.", nameof(revitVersion));
            }

            return Path.Combine(UserDataRoot.AppData(), "Autodesk", "Revit",
                "Autodesk Revit " + revitVersion.Trim(), "shxfontmap.txt");
        }

        public static string DefaultMapPath(string revitVersion)
        {
            return MapPathForVersion(string.IsNullOrWhiteSpace(revitVersion) ? "2024" : revitVersion);
        }

        public static string DefaultMapPath()
        {
            return DefaultMapPath(HostRevitVersion);
        }

        [Obsolete("Use DefaultMapPath(app.VersionNumber) so the map of the RUNNING Revit is written.")]
        public static string DefaultRevit2024MapPath()
        {
            return MapPathForVersion("2024");
        }

        /// <summary>Read the current map. Missing file yields an empty map.</summary>
        public ShxFontMap Read(string mapPath)
        {
            if (string.IsNullOrWhiteSpace(mapPath))
            {
                throw new ArgumentException("path required", nameof(mapPath));
            }

            if (!File.Exists(mapPath))
            {
                return ShxFontMap.Empty(mapPath);
            }

            Encoding encoding = DetectEncoding(mapPath);
            string[] lines = File.ReadAllLines(mapPath, encoding);
            return ShxFontMap.Parse(mapPath, lines);
        }

        /// <summary>
        /// Only unmapped / Revit default / existing managed entries are written.
        /// Non-managed user lines are kept verbatim unless their key moves into the managed block.
        /// </summary>
        public ApplyResult Apply(string mapPath, IEnumerable<FontRecommendation> recommendations)
        {
            if (recommendations == null)
            {
                throw new ArgumentNullException(nameof(recommendations));
            }

            ShxFontMap current = Read(mapPath);
            List<ApplyEntryResult> results = new List<ApplyEntryResult>();
            List<(string Shx, string Ttf)> toWrite = new List<(string, string)>();
            bool anyChange = false;

            foreach (FontRecommendation rec in recommendations)
            {
                if (rec == null)
                {
                    continue;
                }

                if (!rec.HasRecommendation)
                {
                    results.Add(new ApplyEntryResult(rec.ShxFont, null,
                        ApplyEntryStatus.SkippedNoRecommendation, current.GetFont(rec.ShxFont)));
                    continue;
                }

                string existing = current.GetFont(rec.ShxFont);
                bool isManaged = current.IsManaged(rec.ShxFont);

                if (existing != null && !isManaged && !IsRevitDefaultFont(existing))
                {
                    // User already mapped this SHX — never overwrite.
                    results.Add(new ApplyEntryResult(rec.ShxFont, existing,
                        ApplyEntryStatus.SkippedAlreadyMapped, existing));
                    continue;
                }

                if (existing != null && isManaged &&
                    string.Equals(existing, rec.RecommendedTtf, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new ApplyEntryResult(rec.ShxFont, existing,
                        ApplyEntryStatus.UpdatedManaged, existing));
                    toWrite.Add((rec.ShxFont, rec.RecommendedTtf));
                    continue;
                }

                ApplyEntryStatus status = existing == null
                    ? ApplyEntryStatus.Added
                    : (isManaged ? ApplyEntryStatus.UpdatedManaged : ApplyEntryStatus.Added);

                results.Add(new ApplyEntryResult(rec.ShxFont, rec.RecommendedTtf, status, existing));
                toWrite.Add((rec.ShxFont, rec.RecommendedTtf));
                anyChange = true;
            }

            if (!anyChange)
            {
                return new ApplyResult(mapPath, null, results, false);
            }

            string backupPath = null;
            if (File.Exists(mapPath))
            {
                backupPath = CreateBackup(mapPath);
            }

            HashSet<string> writeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string shx, string ttf) in toWrite)
            {
                writeKeys.Add(shx);
            }

            List<string> preservedNonManaged = new List<string>();
            foreach (string line in current.NonManagedLines)
            {
                if (TryParseEntryKey(line, out string lineKey) && writeKeys.Contains(lineKey))
                {
                    // Promote out of the user section into the managed block.
                }
                else
                {
                    preservedNonManaged.Add(line);
                }
            }

            List<(string Shx, string Ttf)> merged = MergeManagedEntries(current.ManagedEntries, toWrite);

            StringBuilder sb = new StringBuilder();
            foreach (string line in preservedNonManaged)
            {
                sb.Append(line).Append('\n');
            }

            sb.Append(ManagedMarkerHeader).Append('\n');
            sb.Append("# Managed by Garvavel RTL Fix. Do not edit lines in this block by hand.").Append('\n');
            foreach ((string shx, string ttf) in merged)
            {
                sb.Append(ManagedKeyPrefix).Append(shx).Append('\n');
                sb.Append(shx).Append('\t').Append(ttf).Append('\n');
            }

            sb.Append(ManagedMarkerFooter).Append('\n');

            AtomicFile.WriteAllText(mapPath, sb.ToString(), new UTF8Encoding(false), null);

            return new ApplyResult(mapPath, backupPath, results, true);
        }

        /// <summary>
        /// Undo <see cref="Apply"/> by key — remove only entries from the managed block that
        /// match the given SHX tokens. Unmanaged lines and other managed keys are preserved.
        /// </summary>
        public ApplyResult RemoveManagedEntries(string mapPath, IEnumerable<string> shxKeys)
        {
            if (shxKeys == null)
            {
                throw new ArgumentNullException(nameof(shxKeys));
            }

            ShxFontMap current = Read(mapPath);
            HashSet<string> remove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in shxKeys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    remove.Add(key.Trim());
                }
            }

            List<ApplyEntryResult> results = new List<ApplyEntryResult>();
            List<(string Shx, string Ttf)> remaining = new List<(string, string)>();
            bool anyChange = false;

            foreach (KeyValuePair<string, string> entry in current.ManagedEntries)
            {
                if (remove.Contains(entry.Key))
                {
                    results.Add(new ApplyEntryResult(entry.Key, null, ApplyEntryStatus.Removed, entry.Value));
                    anyChange = true;
                    continue;
                }

                remaining.Add((entry.Key, entry.Value));
            }

            HashSet<string> managedSet = new HashSet<string>(current.ManagedEntries.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string key in remove)
            {
                if (!managedSet.Contains(key))
                {
                    results.Add(new ApplyEntryResult(key, null, ApplyEntryStatus.SkippedNotManaged, null));
                }
            }

            if (!anyChange)
            {
                return new ApplyResult(mapPath, null, results, false);
            }

            string backupPath = null;
            if (File.Exists(mapPath))
            {
                backupPath = CreateBackup(mapPath);
            }

            remaining.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Shx, b.Shx));

            StringBuilder sb = new StringBuilder();
            foreach (string line in current.NonManagedLines)
            {
                sb.Append(line).Append('\n');
            }

            sb.Append(ManagedMarkerHeader).Append('\n');
            sb.Append("# Managed by Garvavel RTL Fix. Do not edit lines in this block by hand.").Append('\n');
            foreach ((string shx, string ttf) in remaining)
            {
                sb.Append(ManagedKeyPrefix).Append(shx).Append('\n');
                sb.Append(shx).Append('\t').Append(ttf).Append('\n');
            }

            sb.Append(ManagedMarkerFooter).Append('\n');

            AtomicFile.WriteAllText(mapPath, sb.ToString(), new UTF8Encoding(false), null);

            return new ApplyResult(mapPath, backupPath, results, true);
        }

        private static bool IsRevitDefaultFont(string font)
        {
            if (string.IsNullOrWhiteSpace(font))
            {
                return false;
            }

            string t = font.Trim();
            if (t.StartsWith("Revit_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Fonts Revit ships itself are also exempt, so a stale redirection can still be repaired.
            foreach (string shipped in RevitShippedDefaultFonts)
            {
                if (string.Equals(t, shipped, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryParseEntryKey(string line, out string key)
        {
            key = string.Empty;
            string trimmed = (line ?? string.Empty).TrimEnd('\r', '\n');
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
            {
                return false;
            }

            int tab = trimmed.IndexOf('\t');
            if (tab < 0)
            {
                for (int i = 0; i < trimmed.Length; i++)
                {
                    if (char.IsWhiteSpace(trimmed[i]))
                    {
                        tab = i;
                        break;
                    }
                }
            }

            if (tab <= 0 || tab >= trimmed.Length - 1)
            {
                return false;
            }

            key = trimmed.Substring(0, tab).Trim();
            return key.Length > 0;
        }

        private static List<(string Shx, string Ttf)> MergeManagedEntries(
            IReadOnlyDictionary<string, string> existingManaged,
            List<(string Shx, string Ttf)> toWrite)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> kv in existingManaged)
            {
                map[kv.Key] = kv.Value;
            }

            foreach ((string shx, string ttf) in toWrite)
            {
                map[shx] = ttf;
            }

            List<(string, string)> list = new List<(string, string)>(map.Count);
            foreach (KeyValuePair<string, string> kv in map)
            {
                list.Add((kv.Key, kv.Value));
            }

            list.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Item1, b.Item1));
            return list;
        }

        private static string CreateBackup(string mapPath)
        {
            string dir = Path.GetDirectoryName(mapPath) ?? ".";
            string baseName = Path.GetFileNameWithoutExtension(mapPath);
            string ext = Path.GetExtension(mapPath);
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string backupPath = Path.Combine(dir, baseName + ".garvavel-bak-" + stamp + ext);
            int copyIndex = 2;
            while (File.Exists(backupPath))
            {
                backupPath = Path.Combine(dir, baseName + ".garvavel-bak-" + stamp + "-" + copyIndex + ext);
                copyIndex++;
            }

            File.Copy(mapPath, backupPath, false);
            return backupPath;
        }

        /// <summary>Detect a BOM; otherwise UTF-8 when the bytes are valid UTF-8, else the system ANSI code page.</summary>
        private static Encoding DetectEncoding(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] bom = new byte[3];
                    int read = fs.Read(bom, 0, 3);
                    if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                    {
                        return new UTF8Encoding(true);
                    }

                    if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
                    {
                        return Encoding.Unicode;
                    }

                    if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
                    {
                        return Encoding.BigEndianUnicode;
                    }
                }

                // Without a BOM, bytes that are valid UTF-8 are read as the UTF-8 this writer saves.
                new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                // Not UTF-8: the system ANSI code page below.
            }
            catch (Exception ex)
            {
                Diagnostics.Diag.Error("telemetry", "fontmap",
                    Diagnostics.DiagReason.bom_sniff_failed, ex, null);
            }

            return Dwg.GarvavelEncodings.SystemAnsi;
        }

        /// <summary>
        /// Custom fonts Revit ships out of the box; a redirection of these may still be repaired.
        /// </summary>
        private static readonly string[] RevitShippedDefaultFonts = new string[]
        {
            "Gil"
        };
    }
}
