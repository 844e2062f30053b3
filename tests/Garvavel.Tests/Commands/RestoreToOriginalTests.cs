/*
 * Tests that Restore Text copies a backup of a CAD link back over the link, and that the restored
 * link then reads as not fixed. It takes the backup the fix cache recorded when there is one, and
 * otherwise the oldest matching backup. Each test instance gets its own temp folder, which Dispose
 * removes. One test runs fix, restore, link reload and the reload handler's DocumentChanged in
 * that order against a document built in the test, with UserDataRoot redirected and reset in
 * finally. The last test checks that AtomicFile keeps the first content when a backup path is
 * reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Garvavel.Core.I18n;
using Garvavel.Core.Io;
using Garvavel.Core.State;
using Garvavel.Mcp;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.Events;
using Xunit;

namespace Garvavel.Tests.Commands
{
    /// <summary>Restore Text writes a link's Garvavel backup back over it, and the link then needs fixing again.</summary>
    [Collection("addin-bridge")]
    public class RestoreToOriginalTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts with an
        /// empty folder of its own.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-restore-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly BackupDiscoveryService _backups = new BackupDiscoveryService();

        /// <summary>
        /// Errors while deleting are swallowed so that cleanup alone never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private string Write(string name, string text)
        {
            string p = Path.Combine(_dir, name);
            File.WriteAllText(p, text);
            return p;
        }

        [Fact]
        public void Without_a_fix_record_the_oldest_backup_comes_back_and_the_backups_stay()
        {
            string site = Write("site.dxf", "fixed");
            // Both backup names follow "<link>.before-garvavel-<stamp>.bak". With no record in the
            // cache, RestoreFile must pick the older stamp, so "original" comes back and not
            // "fixed once already".
            string older = Write("site.dxf.before-garvavel-20240101_1200.bak", "original");
            string newer = Write("site.dxf.before-garvavel-reverse-20240301_120000.bak", "fixed once already");
            var cache = new GarvavelStateCache(_dir);

            Assert.True(RestoreToOriginalCommand.RestoreFile(site, cache, _backups, out string error));
            Assert.Null(error);
            Assert.Equal("original", File.ReadAllText(site));
            // Restoring copies the backup over the link; neither backup file is removed.
            Assert.True(File.Exists(older) && File.Exists(newer));
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(site, cache, _backups));
        }

        [Fact]
        public void The_backup_the_last_fix_recorded_wins_and_a_link_without_backup_is_left_alone()
        {
            string plan = Write("plan.dxf", "fixed v2");
            Write("plan.dxf.before-garvavel-20240101_1200.bak", "consultant v1");
            string v2 = Write("plan.dxf.before-garvavel-20240301_1200.bak", "consultant v2");
            var cache = new GarvavelStateCache(_dir);
            // The record names the v2 backup, so it wins over the older v1 backup that the
            // no-record rule would pick.
            cache.Record(plan, v2, "DXF");
            Assert.True(FixStatusEvaluator.IsCurrentlyFixed(plan, cache, _backups));
            // Lets the clock move on so the restored file's write time can come after the time of
            // the record.
            Thread.Sleep(20);

            Assert.True(RestoreToOriginalCommand.RestoreFile(plan, cache, _backups, out _));
            Assert.Equal("consultant v2", File.ReadAllText(plan));
            // The restored file is newer than the fix record, so Fix Text offers it again.
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(plan, new GarvavelStateCache(_dir), _backups));

            string lone = Write("lone.dwg", "AC1032");
            // With no backup beside it, RestoreFile returns false, sets the localized no-backup
            // message and leaves the file's bytes untouched.
            Assert.False(RestoreToOriginalCommand.RestoreFile(lone, cache, _backups, out string error));
            Assert.Equal(L.T("restore.err.noBackup.suffix"), error);
            Assert.Equal("AC1032", File.ReadAllText(lone));
        }

        [Fact]
        public void A_fixed_link_that_is_restored_stays_restored_when_its_reload_reaches_the_reload_handler()
        {
            // Moves the data directory, which holds the bridge state, into the temp folder. The
            // collection attribute keeps tests in the same collection, which share this static,
            // from running at the same time.
            UserDataRoot.Redirect = Path.Combine(_dir, "data");
            try
            {
                // A minimal DXF with one TEXT entity whose value is a Hebrew word in reversed
                // character order, which the fix is expected to rewrite.
                string dxf = Write("site.dxf", "0\nSECTION\n2\nENTITIES\n0\nTEXT\n5\nA1\n8\n0\n10\n0.0\n20\n0.0\n30\n0.0\n40\n2.5\n1\n"
                    + new string("שלום".Reverse().ToArray()) + "\n0\nENDSEC\n0\nEOF\n");
                byte[] original = File.ReadAllBytes(dxf);
                var doc = new Document { Title = "Tower" };
                var type = doc.Add(new CADLinkType(new ExternalFileReference(new FilePath(dxf), LinkedFileStatus.Loaded)) { Name = "site.dxf" });
                doc.Add(new ImportInstance { IsLinked = true }).ChangeTypeId(type.Id);
                var uiDoc = new UIDocument(doc);
                new UIApplication(new Application()) { ActiveUIDocument = uiDoc };
                var reloads = new DwgReloadHandler();
                // Registers the handler whose OnDocumentChanged is called by hand below.
                reloads.Register();

                // Exactly one file is fixed, and its bytes must differ from the original
                // afterwards.
                Assert.Equal(1, FixGibberishCommand.RunSilently(uiDoc, new[] { dxf }).FixedCount);
                Assert.NotEqual(original, File.ReadAllBytes(dxf));

                Assert.True(RestoreToOriginalCommand.RestoreFile(dxf, new GarvavelStateCache(), _backups, out _));
                FixGibberishCommand.ReloadCadLinks(doc, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { dxf }, out int reloaded, out _);
                Assert.Equal(1, reloaded);
                // The reload's DocumentChanged: a queued path would be re-fixed at once by the stand-in's external event.
                reloads.OnDocumentChanged(null, new DocumentChangedEventArgs(doc, null, new[] { type.Id }));

                // The handler did not fix the restored file again, so it still holds the original
                // bytes.
                Assert.Equal(original, File.ReadAllBytes(dxf));
                Assert.False(FixStatusEvaluator.IsCurrentlyFixed(dxf, new GarvavelStateCache(), _backups));
                // The MCP server's list_fixed leaves it out.
                var state = (JsonObject)new BridgeClient(GarvavelConfig.DataDir()).ReadState();
                Assert.Empty(((JsonObject)state["fixedLinks"]).Items);
            }
            finally { UserDataRoot.Redirect = null; }
        }

        [Fact]
        public void A_second_fix_within_the_same_second_keeps_the_first_original_in_the_backup()
        {
            string path = Write("a.dxf", "original");
            string backup = path + ".before-garvavel-20260101_120000.bak";
            AtomicFile.WriteAllBytes(path, Encoding.ASCII.GetBytes("fixed once"), backup);
            AtomicFile.WriteAllBytes(path, Encoding.ASCII.GetBytes("fixed twice"), backup);
            Assert.Equal("fixed twice", File.ReadAllText(path));
            Assert.Equal("original", File.ReadAllText(backup));
        }
    }
}
