using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Garvavel.Core.Dwg;
using Garvavel.Core.Snapshot;
using Garvavel.Revit2024.Dwg;

namespace Garvavel.Revit2024.Solrivel
{
    // One document's read: the snapshot, plus the DWG link rows keyed by their
    // index in the snapshot's links.
    internal sealed class SolrivelSnapshotCapture
    {
        public SnapshotDocument Doc = new SnapshotDocument();
        public List<KeyValuePair<int, SolrivelLinkRow>> DwgRows = new List<KeyValuePair<int, SolrivelLinkRow>>();
    }

    internal static class SolrivelSnapshotExtractor
    {
        // Budget for all schedules together: once spent, the remaining
        // schedules are recorded by name only and marked truncated.
        internal const int ScheduleBudgetMs = 15000;
        // One wall over the whole read: once this is spent every later
        // section is marked truncated and the snapshot still ships.
        internal const int TotalBudgetMs = 30000;

        // Armed for the read's whole life, per thread.
        [ThreadStatic] static Stopwatch _clock;

        static bool OutOfTime
        {
            // False whenever no read is running, so sections called outside Extract never count as
            // late.
            get { return _clock != null && _clock.ElapsedMilliseconds > TotalBudgetMs; }
        }

        // Null for no document, an invalid one, a family file or a linked model.
        public static SolrivelSnapshotCapture Extract(Document doc)
        {
            // Linked models are skipped here; they appear only as rows in the host's links
            // section.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument || doc.IsLinked) return null;

            SolrivelSnapshotCapture cap = new SolrivelSnapshotCapture();
            SnapshotDocument s = cap.Doc;
            // Stamped before any section runs, so it marks the start of the read rather than its
            // end.
            s.WrittenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            // Thread-static so concurrent reads on different threads each keep their own deadline.
            _clock = Stopwatch.StartNew();
            try
            {
                // Identity passes always=true and is read even past the deadline, so every
                // snapshot carries one.
                Section(s, "identity", () => { s.Identity = IdentityOf(doc); }, true);
                Section(s, "links", () => { LinksOf(doc, cap); });
                Section(s, "levels", () => { s.Levels = LevelsOf(doc, s); });
                Section(s, "rooms", () => { s.Rooms = RoomsOf(doc, s); });
                Section(s, "areas", () => { s.Areas = AreasOf(doc, s); });
                Section(s, "sheets", () => { s.Sheets = SheetsOf(doc, s); });
                Section(s, "schedules", () => { s.Schedules = SchedulesOf(doc, s); });
                // Checked here as well as inside Section so a late warnings read is skipped
                // without touching GetWarnings.
                if (OutOfTime) Mark(s, "warnings");
                else Section(s, "warnings", () => { s.WarningsCount = doc.GetWarnings().Count; });
            }
            finally
            {
                // Cleared in finally so a throw can't leave a running clock that would cut short
                // later calls on this thread.
                _clock = null;
            }

            // The overall flag is derived from the list, so any section that marked itself sets
            // it.
            if (s.TruncatedSections.Count > 0) s.Truncated = true;
            return cap;
        }

        // A section cut short by the deadline earns its truncated flag.
        static void Mark(SnapshotDocument d, string name)
        {
            // Duplicate names are ignored; a section can mark itself from its loop and again from
            // Section.
            if (!d.TruncatedSections.Contains(name)) d.TruncatedSections.Add(name);
        }

        static void Section(SnapshotDocument d, string name, Action read, bool always = false)
        {
            if (!always && OutOfTime) { Mark(d, name); return; }
            // A thrown section is logged and left empty but not marked truncated; only lateness
            // earns the flag.
            try { read(); }
            catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "section", ex.GetType().Name); }
        }

        internal static SnapshotIdentity IdentityOf(Document doc)
        {
            SnapshotIdentity id = new SnapshotIdentity();
            // Each field is read on its own so one failing property leaves the rest filled in.
            try { id.Title = SolrivelRevitOps.ModelNameOf(doc); } catch (Exception) { }
            try { id.RevitVersion = doc.Application.VersionNumber ?? ""; } catch (Exception) { }
            try { id.Workshared = doc.IsWorkshared; } catch (Exception) { }

            string path = "";
            try { path = doc.PathName ?? ""; } catch (Exception) { }
            bool cloud = false;
            try { cloud = doc.IsModelInCloud; } catch (Exception) { }

            if (cloud)
            {
                id.Kind = "cloud";
                try
                {
                    ModelPath cloudPath = doc.GetCloudModelPath();
                    if (cloudPath != null && cloudPath.CloudPath)
                    {
                        id.CloudRegion = cloudPath.Region;
                        id.CloudProjectGuid = cloudPath.GetProjectGUID().ToString("D");
                        id.CloudModelGuid = cloudPath.GetModelGUID().ToString("D");
                    }
                }
                catch (Exception) { }
                // Cloud models get no last-save time; file timestamps are read only for local
                // paths.
                id.LastSaveUtc = null;
            }
            else
            {
                id.Kind = "file";
                if (path.Length > 0)
                {
                    id.Path = path;
                    try
                    {
                        // An unsaved model has an empty path and gets neither Path nor
                        // LastSaveUtc.
                        if (File.Exists(path))
                            id.LastSaveUtc = File.GetLastWriteTimeUtc(path)
                                .ToString("o", CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { }
                }
                if (id.Workshared)
                {
                    try
                    {
                        ModelPath central = doc.GetWorksharingCentralModelPath();
                        // Requires Workshared to have been read above; a failed read leaves it
                        // false and skips the central path.
                        if (central != null) id.CentralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
                    }
                    catch (Exception) { }
                }
            }

            try { id.CreationGuid = doc.CreationGUID.ToString("D"); } catch (Exception) { }
            return id;
        }

        // DWG/DXF links first, each with its row kept aside; Revit links after.
        static void LinksOf(Document doc, SolrivelSnapshotCapture cap)
        {
            DwgLinkScanner scanner = new DwgLinkScanner(new RevitDwgLinkProvider(doc));
            IList<DwgScanResult> results = scanner.Scan();
            foreach (DwgScanResult r in results)
            {
                // Leaving mid-list keeps rows already added; Revit links are then not listed at
                // all.
                if (OutOfTime) { Mark(cap.Doc, "links"); return; }

                SolrivelLinkRow row = new SolrivelLinkRow
                {
                    Path = r.Link.SourcePath ?? "",
                    Exists = r.SourceExists,
                    Readable = r.IsReadable && (r.Format == DwgFileFormat.Dwg || r.Format == DwgFileFormat.Dxf)
                };
                // Null marks a format that is neither DWG nor DXF, written out below as "other".
                row.IsDwg = r.Format == DwgFileFormat.Dwg ? (bool?)true
                          : r.Format == DwgFileFormat.Dxf ? (bool?)false : null;

                string name = r.Link.Name ?? "";
                // An unnamed link falls back to a name taken from its path.
                if (name.Length == 0) name = SolrivelLinkClassifier.NameOf(row.Path);

                cap.Doc.Links.Add(new SnapshotLink
                {
                    Name = name,
                    Path = row.Path,
                    Format = row.IsDwg == true ? "dwg" : (row.IsDwg == false ? "dxf" : "other"),
                    Loaded = r.Link.IsLoaded
                });
                // The key is the index this link just took in Links, tying the row to its snapshot
                // entry; DWG links are added first so indices are unaffected by the Revit links.
                cap.DwgRows.Add(new KeyValuePair<int, SolrivelLinkRow>(cap.Doc.Links.Count - 1, row));
            }

            foreach (RevitLinkType rlt in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                if (OutOfTime) { Mark(cap.Doc, "links"); return; }

                string path = "";
                bool loaded = false;
                try { loaded = RevitLinkType.IsLoaded(doc, rlt.Id); } catch (Exception) { }
                try
                {
                    ExternalFileReference r = rlt.GetExternalFileReference();
                    if (r != null) path = ModelPathUtils.ConvertModelPathToUserVisiblePath(r.GetAbsolutePath()) ?? "";
                }
                catch (Exception) { }
                cap.Doc.Links.Add(new SnapshotLink
                {
                    Name = rlt.Name ?? "", Path = path, Format = "rvt", Loaded = loaded, Status = ""
                });
            }
        }

        static SnapshotMeasure Measure(double? raw, string text)
        {
            return new SnapshotMeasure { Raw = raw, Text = text };
        }

        static SnapshotMeasure OfParam(Element e, BuiltInParameter bip, bool rawFromParam = true)
        {
            Parameter p = null;
            try { p = e.get_Parameter(bip); } catch (Exception) { }
            // Missing or valueless parameters give an empty measure with both raw and text null.
            if (p == null || !p.HasValue) return new SnapshotMeasure();
            double? raw = null;
            // Raw is kept only for double storage; other storage types still supply display text.
            try { if (p.StorageType == StorageType.Double) raw = p.AsDouble(); } catch (Exception) { }
            string text = null;
            try { text = p.AsValueString(); } catch (Exception) { }
            return Measure(raw, text);
        }

        static List<SnapshotLevel> LevelsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotLevel> list = new List<SnapshotLevel>();
            // Elevation from the parameter, else straight off the level.
            foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                                        .OrderBy(x => x.Elevation))
            {
                // Breaking keeps levels read so far, still sorted by elevation.
                if (OutOfTime) { Mark(d, "levels"); break; }
                SnapshotMeasure m = OfParam(lvl, BuiltInParameter.LEVEL_ELEV, true);
                // Elevation is always filled; the text may stay null when only the fallback
                // applied.
                if (!m.Raw.HasValue) m.Raw = lvl.Elevation;
                list.Add(new SnapshotLevel { Name = lvl.Name ?? "", Elevation = m });
            }
            return list;
        }

        static List<SnapshotRoom> RoomsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotRoom> list = new List<SnapshotRoom>();
            // Unplaced rooms have no level.
            FilteredElementCollector col = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType();
            foreach (Element e in col)
            {
                if (OutOfTime) { Mark(d, "rooms"); break; }
                Room room = e as Room;
                // The category can hold elements that aren't Room; those are skipped.
                if (room == null) continue;
                try
                {
                    string lvl = "";
                    try { lvl = room.Level == null ? "" : (room.Level.Name ?? ""); } catch (Exception) { }

                    SnapshotMeasure area = OfParam(room, BuiltInParameter.ROOM_AREA, true);
                    if (!area.Raw.HasValue) area.Raw = room.Area;

                    list.Add(new SnapshotRoom
                    {
                        Number = room.Number ?? "",
                        Name = NameOf(room),
                        Level = lvl,
                        Area = area,
                        Perimeter = OfParam(room, BuiltInParameter.ROOM_PERIMETER, true),
                        Volume = OfParam(room, BuiltInParameter.ROOM_VOLUME, true)
                    });
                }
                catch (Exception) { }
            }
            return list;
        }

        static List<SnapshotArea> AreasOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotArea> list = new List<SnapshotArea>();
            FilteredElementCollector col = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType();
            foreach (Element e in col)
            {
                if (OutOfTime) { Mark(d, "areas"); break; }
                Area area = e as Area;
                if (area == null) continue;
                try
                {
                    string scheme = "";
                    try { scheme = area.AreaScheme == null ? "" : (area.AreaScheme.Name ?? ""); } catch (Exception) { }

                    SnapshotMeasure m = OfParam(area, BuiltInParameter.ROOM_AREA, true);
                    if (!m.Raw.HasValue) m.Raw = area.Area;

                    list.Add(new SnapshotArea
                    {
                        Scheme = scheme,
                        Number = area.Number ?? "",
                        Name = NameOf(area),
                        Area = m
                    });
                }
                catch (Exception) { }
            }
            return list;
        }

        static string NameOf(Element e)
        {
            try
            {
                // Room name parameter first, then the element name; a null from both ends as "".
                string v = e.get_Parameter(BuiltInParameter.ROOM_NAME) == null
                    ? null : e.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
                if (v != null) return v;
            }
            catch (Exception) { }
            try { return e.Name ?? ""; }
            catch (Exception) { return ""; }
        }

        // Sorted by sheet number, case-insensitive.
        static List<SnapshotSheet> SheetsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotSheet> list = new List<SnapshotSheet>();
            foreach (ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (OutOfTime) { Mark(d, "sheets"); break; }
                list.Add(new SnapshotSheet { Number = vs.SheetNumber ?? "", Name = vs.Name ?? "" });
            }
            // Sorted after collection, so a truncated list is still ordered.
            return list.OrderBy(s => s.Number, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static List<SnapshotSchedule> SchedulesOf(Document doc, SnapshotDocument d)
        {
            bool anyTruncated = false;
            List<SnapshotSchedule> list = new List<SnapshotSchedule>();
            // This clock starts with the schedules section, separate from the whole-read clock;
            // either can cut it short.
            Stopwatch sw = Stopwatch.StartNew();
            foreach (ViewSchedule vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                try
                {
                    // Templates and internal keynote and title-block revision schedules are left
                    // out entirely.
                    if (vs.IsTemplate || vs.IsInternalKeynoteSchedule || vs.IsTitleblockRevisionSchedule) continue;

                    SnapshotSchedule s = new SnapshotSchedule { Name = vs.Name ?? "" };
                    // Past either budget a schedule is kept by name only, with no columns or rows.
                    if (sw.ElapsedMilliseconds > ScheduleBudgetMs || OutOfTime)
                    {
                        s.Truncated = true;
                        anyTruncated = true;
                        list.Add(s);
                        continue;
                    }
                    ReadTable(vs, s);
                    if (s.Truncated) anyTruncated = true;
                    list.Add(s);
                }
                catch (Exception ex) { SolrivelHostLog.Write("snapshot_failed", "schedule", ex.GetType().Name); }
            }
            // Marked once after the loop, covering both budget cuts and row caps.
            if (anyTruncated) Mark(d, "schedules");
            return list;
        }

        const int MaxRows = 5000;

        static void ReadTable(ViewSchedule vs, SnapshotSchedule s)
        {
            ScheduleDefinition def = vs.Definition;
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                ScheduleField f = def.GetField(i);
                if (f.IsHidden) continue;
                s.Columns.Add(f.ColumnHeading ?? "");
            }

            TableSectionData body = vs.GetTableData().GetSectionData(SectionType.Body);
            int rows = body.NumberOfRows, cols = body.NumberOfColumns;
            // RowCount is the true body size even when fewer rows are copied.
            s.RowCount = rows;

            int limit = Math.Min(rows, MaxRows);
            // Example: a 7200-row body copies 5000 rows, keeps RowCount 7200 and marks truncation.
            if (limit < rows) s.Truncated = true;
            // Visible fields may not line up with body columns; headings are then blanked so every
            // row keeps one heading per column.
            if (s.Columns.Count != cols)
            {
                s.Columns.Clear();
                for (int c = 0; c < cols; c++) s.Columns.Add("");
            }

            for (int r = 0; r < limit; r++)
            {
                List<string> row = new List<string>(cols);
                for (int c = 0; c < cols; c++)
                    row.Add(vs.GetCellText(SectionType.Body, r, c) ?? "");
                s.Rows.Add(row);
            }
        }
    }
}
