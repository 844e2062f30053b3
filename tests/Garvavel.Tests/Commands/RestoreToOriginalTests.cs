using System;
using System.IO;
using System.Threading;
using Garvavel.Core.I18n;
using Garvavel.Core.State;
using Garvavel.Revit2024.Commands;
using Xunit;

namespace Garvavel.Tests.Commands
{
    /// <summary>Restore Text writes a link's Garvavel backup back over it, and the link then needs fixing again.</summary>
    public class RestoreToOriginalTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-restore-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly BackupDiscoveryService _backups = new BackupDiscoveryService();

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
            string older = Write("site.dxf.before-garvavel-20240101_1200.bak", "original");
            string newer = Write("site.dxf.before-garvavel-reverse-20240301_120000.bak", "fixed once already");
            var cache = new GarvavelStateCache(_dir);

            Assert.True(RestoreToOriginalCommand.RestoreFile(site, cache, _backups, out string error));
            Assert.Null(error);
            Assert.Equal("original", File.ReadAllText(site));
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
            cache.Record(plan, v2, "DXF");
            Assert.True(FixStatusEvaluator.IsCurrentlyFixed(plan, cache, _backups));
            Thread.Sleep(20);

            Assert.True(RestoreToOriginalCommand.RestoreFile(plan, cache, _backups, out _));
            Assert.Equal("consultant v2", File.ReadAllText(plan));
            // The restored file is newer than the fix record, so Fix Text offers it again.
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(plan, new GarvavelStateCache(_dir), _backups));

            string lone = Write("lone.dwg", "AC1032");
            Assert.False(RestoreToOriginalCommand.RestoreFile(lone, cache, _backups, out string error));
            Assert.Equal(L.T("restore.err.noBackup.suffix"), error);
            Assert.Equal("AC1032", File.ReadAllText(lone));
        }
    }
}
