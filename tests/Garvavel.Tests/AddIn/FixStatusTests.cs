using System;
using System.Globalization;
using System.IO;
using Garvavel.Core.State;
using Xunit;

namespace Garvavel.Tests.AddIn
{
    /// <summary>"Fixed now": state.json first, a Garvavel backup beside the file otherwise.</summary>
    public class FixStatusTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-fixstate-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly BackupDiscoveryService _backups = new BackupDiscoveryService();

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private string Link(string name)
        {
            string p = Path.Combine(_dir, name);
            File.WriteAllText(p, "AC1032");
            return p;
        }

        [Fact]
        public void State_json_entry_counts_until_the_file_is_written_again()
        {
            string plan = Link("plan.dwg");
            new GarvavelStateCache(_dir).Record(plan, plan + ".bak", "DWG");
            File.SetLastWriteTimeUtc(plan, DateTime.UtcNow.AddMinutes(-1));

            var cache = new GarvavelStateCache(_dir);   // read back from state.json
            Assert.True(cache.Has(plan.ToUpperInvariant()));
            Assert.True(FixStatusEvaluator.IsCurrentlyFixed(plan, cache, _backups));

            File.SetLastWriteTimeUtc(plan, DateTime.UtcNow.AddHours(1));   // a consultant's update
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(plan, cache, _backups));
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(Path.Combine(_dir, "gone.dwg"), cache, _backups));
        }

        [Fact]
        public void Without_an_entry_a_backup_beside_the_file_decides()
        {
            var cache = new GarvavelStateCache(_dir);
            string site = Link("site.dxf");
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(site, cache, _backups));

            DateTime stamp = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Local);
            File.WriteAllText(site + ".before-garvavel-" + stamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".bak", "original");
            File.SetLastWriteTime(site, stamp.AddMinutes(1));
            Assert.True(FixStatusEvaluator.IsCurrentlyFixed(site, cache, _backups));

            File.SetLastWriteTime(site, stamp.AddHours(2));
            Assert.False(FixStatusEvaluator.IsCurrentlyFixed(site, cache, _backups));
        }

        [Fact]
        public void A_damaged_state_json_reads_as_empty_and_is_replaced_on_the_next_record()
        {
            string plan = Link("plan.dwg");
            File.WriteAllText(Path.Combine(_dir, "state.json"), "{\"fixedLinks\": [");
            var cache = new GarvavelStateCache(_dir);
            Assert.Null(cache.Get(plan));

            cache.Record(plan, null, "DWG");
            Assert.NotNull(new GarvavelStateCache(_dir).Get(plan));
        }
    }
}
