using System;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.Dwg.Engine;
using Xunit;

namespace Garvavel.Tests.Engine
{
    /// <summary>The engine host as Core's EngineHostClient runs it: exit codes and the JSON line.</summary>
    public class EngineHostTests : IDisposable
    {
        private static readonly string HostExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EngineHostClient.HostExeName);
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvavel-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public EngineHostTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private string F(string name) => Path.Combine(_dir, name);

        private EngineHostClient Client() => new EngineHostClient(HostExe, null, 120000);

        [Fact]
        public void Wrong_argument_count_is_usage()
        {
            var run = new ProcessHostRunner().Run(Client().BuildStartInfo("dxfout", F("only-one.dwg")), 120000);
            Assert.Equal(EngineHostExitCodes.Usage, run.ExitCode);
            Assert.StartsWith("usage:", EngineHostJson.GetString(run.StdOut.Trim(), "error"));
        }

        [Fact]
        public void Missing_source_is_input_missing()
        {
            var r = Client().DxfOut(F("no such.dwg"), F("out.dxf"));
            Assert.Equal(EngineHostExitCodes.InputMissing, r.ExitCode);
            Assert.Equal("input_missing", r.Name);
            Assert.False(File.Exists(F("out.dxf")));
        }

        [Fact]
        public void Version_the_engine_does_not_edit_is_refused_as_unsupported()
        {
            File.WriteAllBytes(F("a b.dwg"), Encoding.ASCII.GetBytes("AC1015").Concat(new byte[200]).ToArray());
            File.WriteAllText(F("plan.txt"), "VITPLAN 1\n1F\tT\t=abc\t-\t-\t-\t-\t-\t-\n");
            var r = Client().Apply(F("a b.dwg"), F("plan.txt"), F("a b.out.dwg"));
            Assert.Equal(EngineHostExitCodes.Unsupported, r.ExitCode);
            Assert.True(r.Refused);
            Assert.Contains("AC1015", r.Error);
            Assert.Equal("apply", EngineHostJson.GetString(r.Json, "verb"));
            Assert.False(File.Exists(F("a b.out.dwg")));
        }

        [Fact]
        public void Plan_that_does_not_parse_is_bad_plan_and_leaves_no_output()
        {
            File.WriteAllBytes(F("in.dwg"), Ac18FileBuilder.Build(new byte[] { 0x40, 0x10, 0x01 }));
            File.WriteAllText(F("plan.txt"), "VITPLAN 1\n1F\tX\t=abc\t-\t-\t-\t-\t-\t-\n");
            var r = Client().Apply(F("in.dwg"), F("plan.txt"), F("out.dwg"));
            Assert.Equal(EngineHostExitCodes.BadPlan, r.ExitCode);
            Assert.Contains("kind 'X'", r.Error);
            Assert.False(File.Exists(F("out.dwg")));
        }
    }
}
