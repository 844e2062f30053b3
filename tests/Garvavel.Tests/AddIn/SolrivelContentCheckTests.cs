/*
 * Checks that SolrivelContentCheck holds its single probe slot while an engine call runs past the
 * 300 ms budget. The engine blocks until the test releases it, both files answer "unchecked", and
 * the probe count must reach one and stay there.
 */
using System;
using System.IO;
using System.Threading;
using Garvavel.Revit2024.Solrivel;
using Xunit;

namespace Garvavel.Tests.AddIn
{
    public class SolrivelContentCheckTests
    {
        [Fact]
        public void A_probe_past_its_budget_keeps_the_slot_until_the_engine_call_ends()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-probe-" + Guid.NewGuid().ToString("N"))).FullName;
            var engineDone = new ManualResetEventSlim();
            try
            {
                string first = Path.Combine(dir, "first.dwg"), second = Path.Combine(dir, "second.dwg");
                File.WriteAllText(first, "AC1032 first");
                File.WriteAllText(second, "AC1032 second");
                SolrivelContentCheck.DwgProber slowEngine = (src, left) =>
                {
                    // Blocks until the finally block sets the event, so this engine call outlives
                    // its budget.
                    engineDone.Wait();
                    return SolrivelContentCheck.ProbeAnswer.Of("clean");
                };
                var check = new SolrivelContentCheck(() => slowEngine, TimeSpan.FromMilliseconds(300), scratchRoot: dir);

                Assert.Equal("unchecked", check.Check(first));
                Assert.Equal("unchecked", check.Check(second));
                Assert.True(SpinWait.SpinUntil(() => check.Probes == 1, 5000));
                // A second probe within three seconds would mean the slot was freed at the timeout
                // rather than when the engine call ended.
                Assert.False(SpinWait.SpinUntil(() => check.Probes > 1, 3000));
            }
            finally
            {
                // Releases the blocked engine call, which would otherwise wait forever.
                engineDone.Set();
                Directory.Delete(dir, true);
            }
        }
    }
}
