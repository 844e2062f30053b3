using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.Solrivel;
using Garvavel.Core.State;
using Garvavel.Revit2024.Mcp;
using Xunit;

namespace Garvavel.Tests.AddIn
{
    /// <summary>Runs alone: UserDataRoot.Redirect and the stand-in's current UIApplication are process-wide.</summary>
    [CollectionDefinition("addin-bridge", DisableParallelization = true)]
    public class AddinBridgeCollection { }

    /// <summary>The add-in's MCP bridge end to end: request files in, answer files out, over the Revit stand-in.</summary>
    [Collection("addin-bridge")]
    public class McpBridgeTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "garvavel-addin-" + Guid.NewGuid().ToString("N"));
        private McpBridge _bridge;

        public McpBridgeTests() { UserDataRoot.Redirect = _root; }

        public void Dispose()
        {
            _bridge?.Stop();
            UserDataRoot.Redirect = null;
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void Status_and_scan_links_are_answered_through_the_queue_folders()
        {
            string links = Directory.CreateDirectory(Path.Combine(_root, "links")).FullName;
            string dwg = Path.Combine(links, "plan.dwg"), dxf = Path.Combine(links, "site.dxf");
            File.WriteAllText(dwg, "AC1032 drawing body");
            File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
            var doc = new Document { Title = "Tower" };
            AddLink(doc, dwg);
            AddLink(doc, dxf);
            new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };

            string mcp = Path.Combine(GarvavelConfig.DataDir(), "mcp");
            Request(mcp, "s1", "status");   // waiting before start: the start-up sweep takes it
            _bridge = new McpBridge();
            _bridge.Prepare();
            _bridge.Start();
            Assert.Contains("\"pid\":" + Process.GetCurrentProcess().Id + ",", File.ReadAllText(Path.Combine(mcp, "bridge.json")));

            var status = Answer(mcp, "s1");
            Assert.Equal(true, status["ok"]);
            var data = (Dictionary<string, object>)status["data"];
            Assert.Equal(true, data["hasActiveDocument"]);
            Assert.Equal("2024", data["revitVersion"]);

            new GarvavelStateCache().Record(dwg, null, "DWG");   // state.json in the data folder
            Request(mcp, "l1", "scan_links");   // after start: the watcher picks it up
            var scan = (Dictionary<string, object>)Answer(mcp, "l1")["data"];
            var rows = ((List<object>)scan["links"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "Dwg", "Dxf" }, rows.Select(r => (string)r["format"]));
            Assert.Equal(new[] { dwg, dxf }, rows.Select(r => (string)r["sourcePath"]));
            Assert.All(rows, r => Assert.Equal(true, r["readable"]));
            Assert.Equal(new object[] { true, false }, rows.Select(r => r["fixed"]));
            Assert.Equal("fixed", rows[0]["status"]);
            Assert.False(File.Exists(Path.Combine(mcp, "requests", "l1.req")));
        }

        [Fact]
        public void Fix_text_naming_a_file_that_is_not_a_link_is_refused_before_the_card_and_the_trial()
        {
            string links = Directory.CreateDirectory(Path.Combine(_root, "links")).FullName;
            string dxf = Path.Combine(links, "site.dxf"), other = Path.Combine(links, "other.dxf");
            const string Body = "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n";
            File.WriteAllText(dxf, Body);
            File.WriteAllText(other, Body);
            var doc = new Document { Title = "Tower" };
            AddLink(doc, dxf);
            new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
            int uses = TrialStore.Peek();

            string mcp = Path.Combine(GarvavelConfig.DataDir(), "mcp");
            _bridge = new McpBridge();
            _bridge.Prepare();
            _bridge.Start();
            Request(mcp, "f1", "fix_text", "{\"paths\":[\"site.dxf\",\"" + BridgeQueue.Esc(other) + "\"]}");

            var answer = Answer(mcp, "f1");
            Assert.Equal(false, answer["ok"]);
            Assert.Equal("not_a_link", answer["error"]);   // not approval_required: no card is raised
            Assert.Contains("other.dxf", (string)answer["detail"]);
            Assert.DoesNotContain("site.dxf", (string)answer["detail"]);
            Assert.Equal(uses, TrialStore.Peek());
            Assert.Equal(Body, File.ReadAllText(dxf));
        }

        private static void AddLink(Document doc, string path)
        {
            var type = doc.Add(new CADLinkType(new ExternalFileReference(new FilePath(path), LinkedFileStatus.Loaded)) { Name = Path.GetFileName(path) });
            doc.Add(new ImportInstance { IsLinked = true }).ChangeTypeId(type.Id);
        }

        // A client's write: a .tmp renamed to .req, in the v2 envelope.
        private static void Request(string mcp, string id, string tool, string argsJson = "{}")
        {
            string dir = Directory.CreateDirectory(Path.Combine(mcp, "requests")).FullName;
            string body = "{\"v\":2,\"id\":\"" + id + "\",\"tool\":\"" + tool + "\",\"source\":\"garvavel-mcp\",\"ts\":" + BridgeGate.NowUnix()
                + ",\"argsJson\":\"" + BridgeQueue.Esc(argsJson) + "\",\"argsHash\":\"" + BridgeEnvelope.ComputeArgsHash(tool, argsJson) + "\"}";
            File.WriteAllText(Path.Combine(dir, id + ".tmp"), body);
            File.Move(Path.Combine(dir, id + ".tmp"), Path.Combine(dir, id + ".req"));
        }

        private static Dictionary<string, object> Answer(string mcp, string id)
        {
            string path = Path.Combine(mcp, "responses", id + ".json");
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            var answer = StrictJson.TryParseObject(File.ReadAllText(path));
            Assert.NotNull(answer);
            Assert.Equal(id, answer["id"]);
            return answer;
        }
    }
}
