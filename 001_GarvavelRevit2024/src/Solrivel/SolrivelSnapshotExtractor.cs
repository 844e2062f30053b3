/*
 * Collects a snapshot of a live project model into a SnapshotDocument: identity, DWG/DXF and RVT
 * links, levels, rooms, areas, sheets, schedule contents and the warning count. The DWG/DXF link
 * rows are returned alongside the document. Extract starts a per-thread stopwatch and runs each
 * part through Section, which skips a part once the total budget is spent and records its name in
 * TruncatedSections. The loops inside each part check the same budget and stop early. A part that
 * throws is logged and keeps its default value, identity runs regardless of the budget, and the
 * stopwatch is cleared when Extract returns.
 */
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
    /// <summary>תוצאת החילוץ — שורות קישורי ה-DWG נשמרות לצד המסמך כדי שלא לסרוק שוב.</summary>
    internal sealed class SolrivelSnapshotCapture
    {
        /// <summary>
        /// Each DwgRows key is the index into Doc.Links of the link entry that the row describes.
        /// </summary>
        public SnapshotDocument Doc = new SnapshotDocument();
        public List<KeyValuePair<int, SolrivelLinkRow>> DwgRows = new List<KeyValuePair<int, SolrivelLinkRow>>();
    }

    /// <summary>
    /// חילוץ תמונת מצב של המודל. סעיף שנכשל לא מפיל את החילוץ כולו.
    /// </summary>
    internal static class SolrivelSnapshotExtractor
    {
        /// <summary>תקציב הזמן לקריאת הלוחות.</summary>
        internal const int ScheduleBudgetMs = 15000;
        /// <summary>תקציב כולל — עבר אותו, מסמנים truncated ועוצרים.</summary>
        internal const int TotalBudgetMs = 30000;

        /// <summary>
        /// Because the field is ThreadStatic, each thread's Extract call has its own clock, and the
        /// helpers read it through OutOfTime without it being passed around.
        /// </summary>
        [ThreadStatic]
        private static Stopwatch _clock;

        /// <summary>
        /// False when no clock is running, so the helpers never report a timeout when they are
        /// called outside Extract.
        /// </summary>
        private static bool OutOfTime { get { return _clock != null && _clock.ElapsedMilliseconds > TotalBudgetMs; } }

        /// <summary>מודל חי בלבד — לא משפחה ולא מודל מקושר.</summary>
        public static SolrivelSnapshotCapture Extract(Document doc)
        {
            // Null is returned for a missing or invalid document, a family document and a linked
            // model.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument || doc.IsLinked) return null;
            SolrivelSnapshotCapture cap = new SolrivelSnapshotCapture();
            SnapshotDocument d = cap.Doc;
            // The "o" format under the invariant culture gives an ISO 8601 round-trip timestamp
            // whatever the user's locale is.
            d.WrittenUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            _clock = Stopwatch.StartNew();
            try
            {
                // always: true bypasses the budget check, so identity is read even if the clock
                // has already run past the limit.
                Section(d, "identity", () => d.Identity = IdentityOf(doc), always: true);
                Section(d, "links", () => LinksOf(doc, cap));
                Section(d, "levels", () => d.Levels = LevelsOf(doc, d));
                Section(d, "rooms", () => d.Rooms = RoomsOf(doc, d));
                Section(d, "areas", () => d.Areas = AreasOf(doc, d));
                Section(d, "sheets", () => d.Sheets = SheetsOf(doc, d));
                Section(d, "schedules", () => d.Schedules = SchedulesOf(doc, d));
                // The budget check sits here so that, when time is up, only the name is marked and
                // GetWarnings is never called.
                if (!OutOfTime) Section(d, "warnings", () => d.WarningsCount = doc.GetWarnings().Count);
                else Mark(d, "warnings");
            }
            finally { _clock = null; }
            // Truncated is set whenever any part name was recorded, including schedules marked
            // because individual tables were cut short.
            if (d.TruncatedSections.Count > 0) d.Truncated = true;
            return cap;
        }

        private static void Mark(SnapshotDocument d, string name)
        {
            // This avoids duplicate names, since Section and the loops inside a part can both mark
            // the same part.
            if (!d.TruncatedSections.Contains(name)) d.TruncatedSections.Add(name);
        }

        private static void Section(SnapshotDocument d, string name, System.Action read, bool always = false)
        {
            // Once the budget is spent, the part is marked and its read is skipped, so its field
            // keeps the document's default.
            if (!always && OutOfTime) { Mark(d, name); return; }
            // The log entry carries the exception type but not the part's name, and the remaining
            // parts still run.
            try { read(); }
            catch (Exception e) { SolrivelHostLog.Write("snapshot_failed", "section", e.GetType().Name); }
        }

        // =============================================================================================
        //  זהות
        // =============================================================================================

        internal static SnapshotIdentity IdentityOf(Document doc)
        {
            // Each property is read in its own try, so a failing property leaves only that field
            // at its default.
            SnapshotIdentity id = new SnapshotIdentity();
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
                    ModelPath cmp = doc.GetCloudModelPath();
                    // Region and GUIDs are filled only when the returned path reports itself as a
                    // cloud path.
                    if (cmp != null && cmp.CloudPath)
                    {
                        id.CloudRegion = cmp.Region;
                        id.CloudProjectGuid = cmp.GetProjectGUID().ToString("D");
                        id.CloudModelGuid = cmp.GetModelGUID().ToString("D");
                    }
                }
                catch (Exception) { }
                id.LastSaveUtc = null; // למודל ענן אין קובץ מקומי שממנו אפשר לקרוא את זמן השמירה.
            }
            else
            {
                id.Kind = "file";
                if (path.Length > 0)
                {
                    id.Path = path;
                    try
                    {
                        // The last-save time is taken from the local file's last-write time, and
                        // only when the file exists at the stored path.
                        if (File.Exists(path)) id.LastSaveUtc = File.GetLastWriteTimeUtc(path).ToString("o", CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { }
                }

                // נתיב המודל המרכזי — רק למודל משותף.
                if (id.Workshared)
                {
                    try
                    {
                        ModelPath cp = doc.GetWorksharingCentralModelPath();
                        // The central model path is stored in the user-visible string form rather
                        // than as a ModelPath.
                        if (cp != null) id.CentralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(cp);
                    }
                    catch (Exception) { }
                }
            }

            try { id.CreationGuid = doc.CreationGUID.ToString("D"); } catch (Exception) { }
            return id;
        }

        // =============================================================================================
        //  קישורים — DWG ו-DXF מסריקה אחת, ואחריהם קישורי RVT
        // =============================================================================================

        private static void LinksOf(Document doc, SolrivelSnapshotCapture cap)
        {
            // One scanner pass yields DWG, DXF and other linked formats, and each result becomes
            // both a SnapshotLink and a row in DwgRows.
            foreach (DwgScanResult r in new DwgLinkScanner(new RevitDwgLinkProvider(doc)).Scan())
            {
                // Running out of time here marks the part and returns, which also skips all RVT
                // links.
                if (OutOfTime) { Mark(cap.Doc, "links"); return; }
                SolrivelLinkRow row = new SolrivelLinkRow
                {
                    Path = r.Link.SourcePath ?? "",
                    Exists = r.SourceExists,
                    Readable = r.IsReadable && (r.Format == DwgFileFormat.Dwg || r.Format == DwgFileFormat.Dxf),
                    IsDwg = r.Format == DwgFileFormat.Dwg ? true : (r.Format == DwgFileFormat.Dxf ? (bool?)false : (bool?)null),
                };
                string name = r.Link.Name ?? "";
                // A link with no name gets one derived from its source path by the classifier.
                if (name.Length == 0) name = SolrivelLinkClassifier.NameOf(row.Path);
                cap.Doc.Links.Add(new SnapshotLink
                {
                    Name = name,
                    Path = row.Path,
                    Format = row.IsDwg == true ? "dwg" : (row.IsDwg == false ? "dxf" : "other"),
                    Loaded = r.Link.IsLoaded,
                });
                // The key is the index of the link just added, that is Count - 1 after the Add.
                cap.DwgRows.Add(new KeyValuePair<int, SolrivelLinkRow>(cap.Doc.Links.Count - 1, row));
            }

            foreach (RevitLinkType rlt in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                if (OutOfTime) { Mark(cap.Doc, "links"); return; }
                string p = "";
                bool loaded = false;
                // If the load-state check throws, the link is recorded as not loaded; a failed
                // path lookup leaves the path empty.
                try { loaded = RevitLinkType.IsLoaded(doc, rlt.Id); } catch (Exception) { }
                try
                {
                    ExternalFileReference er = rlt.GetExternalFileReference();
                    if (er != null) p = ModelPathUtils.ConvertModelPathToUserVisiblePath(er.GetAbsolutePath()) ?? "";
                }
                catch (Exception) { }
                cap.Doc.Links.Add(new SnapshotLink { Name = rlt.Name ?? "", Path = p, Format = "rvt", Loaded = loaded, Status = "" });
            }
        }

        // =============================================================================================
        //  מדידות — הערך הגולמי מה-API ביחידות הפנימיות, והטקסט כפי שהוא מוצג
        // =============================================================================================

        private static SnapshotMeasure Measure(double? raw, string text) { return new SnapshotMeasure { Raw = raw, Text = text }; }

        /// <summary>
        /// Returns an empty measure when the parameter is missing or has no value. Raw is set only
        /// for Double storage, and the text is the parameter's display string, read separately so
        /// one can fail without the other.
        /// </summary>
        private static SnapshotMeasure OfParam(Element e, BuiltInParameter bip, bool rawFromParam = true)
        {
            Parameter p = null;
            try { p = e.get_Parameter(bip); } catch (Exception) { }
            if (p == null || !p.HasValue) return new SnapshotMeasure();
            double? raw = null;
            try { if (p.StorageType == StorageType.Double) raw = p.AsDouble(); } catch (Exception) { }
            string text = null;
            try { text = p.AsValueString(); } catch (Exception) { }
            return Measure(raw, text);
        }

        // =============================================================================================
        //  קומות / חדרים / שטחים
        // =============================================================================================

        private static List<SnapshotLevel> LevelsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotLevel> levels = new List<SnapshotLevel>();
            // Levels are ordered by elevation before the budget check, so a cut-off list keeps the
            // lowest levels.
            foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation))
            {
                if (OutOfTime) { Mark(d, "levels"); break; }
                SnapshotMeasure m = OfParam(lvl, BuiltInParameter.LEVEL_ELEV, rawFromParam: true);
                // When the parameter gives no double, Raw falls back to Level.Elevation while the
                // text stays as the parameter gave it.
                if (m.Raw == null) m.Raw = lvl.Elevation;
                levels.Add(new SnapshotLevel { Name = lvl.Name ?? "", Elevation = m });
            }
            return levels;
        }

        private static List<SnapshotRoom> RoomsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotRoom> rooms = new List<SnapshotRoom>();
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
            {
                if (OutOfTime) { Mark(d, "rooms"); break; }
                Room r = e as Room;
                // Elements in the rooms category that are not Room objects are skipped.
                if (r == null) continue;
                // A room that throws is dropped without a log entry, and the other rooms are still
                // collected.
                try
                {
                    string level = "";
                    try { level = r.Level?.Name ?? ""; } catch (Exception) { }
                    SnapshotMeasure area = OfParam(r, BuiltInParameter.ROOM_AREA);
                    // Raw falls back to Room.Area when the parameter has none, which leaves Text
                    // possibly null.
                    if (area.Raw == null) area.Raw = r.Area;
                    rooms.Add(new SnapshotRoom
                    {
                        Number = r.Number ?? "",
                        Name = NameOf(r),
                        Level = level,
                        Area = area,
                        Perimeter = OfParam(r, BuiltInParameter.ROOM_PERIMETER),
                        Volume = OfParam(r, BuiltInParameter.ROOM_VOLUME),
                    });
                }
                catch (Exception) { }
            }
            return rooms;
        }

        private static List<SnapshotArea> AreasOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotArea> areas = new List<SnapshotArea>();
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType())
            {
                if (OutOfTime) { Mark(d, "areas"); break; }
                Autodesk.Revit.DB.Area a = e as Autodesk.Revit.DB.Area;
                if (a == null) continue;
                try
                {
                    string scheme = "";
                    try { scheme = a.AreaScheme?.Name ?? ""; } catch (Exception) { }
                    // Areas read the same ROOM_AREA parameter as rooms, with Area.Area as the
                    // fallback for the raw value.
                    SnapshotMeasure area = OfParam(a, BuiltInParameter.ROOM_AREA);
                    if (area.Raw == null) area.Raw = a.Area;
                    areas.Add(new SnapshotArea { Scheme = scheme, Number = a.Number ?? "", Name = NameOf(a), Area = area });
                }
                catch (Exception) { }
            }
            return areas;
        }

        /// <summary>השם מפרמטר ROOM_NAME, ואם אין — שם האלמנט.</summary>
        private static string NameOf(Element e)
        {
            try
            {
                string p = e.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
                // An empty ROOM_NAME string is returned as it is; only a null value falls through
                // to the element name.
                if (p != null) return p;
            }
            catch (Exception) { }
            try { return e.Name ?? ""; } catch (Exception) { }
            return "";
        }

        // =============================================================================================
        //  גליונות / לוחות
        // =============================================================================================

        /// <summary>כל גליונות ה-ViewSheet, ממוינים לפי מספר הגליון.</summary>
        private static List<SnapshotSheet> SheetsOf(Document doc, SnapshotDocument d)
        {
            List<SnapshotSheet> sheets = new List<SnapshotSheet>();
            foreach (ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (OutOfTime) { Mark(d, "sheets"); break; }
                sheets.Add(new SnapshotSheet { Number = vs.SheetNumber ?? "", Name = vs.Name ?? "" });
            }
            // The sort is ordinal and ignores case, so "A10" sorts before "A2" because '1' < '2'.
            // It runs after the loop, so a cut-off list is sorted too.
            return sheets.OrderBy(s => s.Number, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // =============================================================================================
        //  לוחות — ViewSchedule בלבד, בלי תבניות, מקרא הערות פנימי ולוחות תיקונים של כותרות,
        //  הטקסט מ-GetCellText, בתקציב זמן משלהם.
        // =============================================================================================

        private static List<SnapshotSchedule> SchedulesOf(Document doc, SnapshotDocument d)
        {
            bool anyTruncated = false;
            List<SnapshotSchedule> tables = new List<SnapshotSchedule>();
            // This schedule clock starts when the schedules part begins, and its 15-second limit
            // applies on top of the total budget.
            Stopwatch scheduleClock = Stopwatch.StartNew();
            foreach (ViewSchedule vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                try
                {
                    // Templates, internal keynote legends and title-block revision schedules are
                    // left out of the list entirely.
                    if (vs.IsTemplate || vs.IsInternalKeynoteSchedule || vs.IsTitleblockRevisionSchedule) continue;
                    SnapshotSchedule t = new SnapshotSchedule { Name = vs.Name ?? "" };
                    // Over either budget, the table is still listed by name with Truncated set but
                    // without columns or rows, so every qualifying schedule appears.
                    if (scheduleClock.ElapsedMilliseconds > ScheduleBudgetMs || OutOfTime) { t.Truncated = true; anyTruncated = true; tables.Add(t); continue; }
                    ReadTable(vs, t);
                    if (t.Truncated) anyTruncated = true;
                    tables.Add(t);
                }
                catch (Exception e) { SolrivelHostLog.Write("snapshot_failed", "schedule", e.GetType().Name); }
            }
            // The part is marked once if any table was cut short.
            if (anyTruncated) Mark(d, "schedules");
            return tables;
        }

        private static void ReadTable(ViewSchedule vs, SnapshotSchedule s)
        {
            ScheduleDefinition def = vs.Definition;
            // כותרות העמודות הגלויות מתוך ההגדרה.
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                ScheduleField f = def.GetField(i);
                if (!f.IsHidden) s.Columns.Add(f.ColumnHeading ?? "");
            }

            TableSectionData tbl = vs.GetTableData().GetSectionData(SectionType.Body);
            int realRows = tbl.NumberOfRows, realCols = tbl.NumberOfColumns;
            // RowCount keeps the real row count even when fewer rows are copied.
            s.RowCount = realRows;
            // At most 5000 rows are copied: a 7200-row body keeps 5000 rows, RowCount 7200 and
            // Truncated set.
            int dump = Math.Min(realRows, 5000);
            if (dump < realRows) s.Truncated = true; // רק אם בכלל נגרעו שורות
            // Four visible headings over a five-column body, for example, become five empty
            // headings.
            if (s.Columns.Count != realCols)
            {
                // ההגדרה לא תואמת את הטבלה — כותרות ריקות במספר העמודות האמיתי.
                s.Columns.Clear();
                for (int i = 0; i < realCols; i++) s.Columns.Add("");
            }
            for (int r = 0; r < dump; r++)
            {
                List<string> row = new List<string>(realCols);
                // A null cell text is stored as "", so every row has exactly realCols entries.
                for (int c = 0; c < realCols; c++) row.Add(vs.GetCellText(SectionType.Body, r, c) ?? "");
                s.Rows.Add(row);
            }
        }
    }
}
