using System.IO;
using System.Xml.Linq;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.Mcp;
using Garvavel.Revit2024;
using Garvavel.Revit2024.Solrivel;
using Xunit;

namespace Garvavel.Tests.Start
{
    /// <summary>The add-in's build output is the folder Revit loads it from: what the add-in looks for beside itself is there.</summary>
    public class AddinLayoutTests
    {
        [Fact]
        public void Output_holds_the_manifest_engine_host_pane_page_and_mcp_machine_copy()
        {
            // CodeBase, not Location: the xunit runner shadow-copies the assembly elsewhere.
            string dll = new System.Uri(typeof(GarvavelApp).Assembly.CodeBase).LocalPath;
            string dir = Path.GetDirectoryName(dll);

            Assert.Equal(Path.Combine(dir, "DwgEngine", "Garvavel.DwgEngine.Host.exe"), EngineHostClient.Locate(dir));
            Assert.True(SolrivelPanelFiles.Check(Path.Combine(dir, "Solrivel", "Web")).Ok);
            Assert.True(File.Exists(Path.Combine(dir, "ProgramFiles", "Garvavel", "bin", SolrivelMcpProvisioner.ExeName)));

            var addin = XDocument.Load(Path.Combine(dir, "Garvavel.Revit2024.addin")).Root.Element("AddIn");
            Assert.Equal("Application", (string)addin.Attribute("Type"));
            Assert.Equal(typeof(GarvavelApp).FullName, (string)addin.Element("FullClassName"));
            Assert.Equal(@"Garvavel\" + Path.GetFileName(dll), (string)addin.Element("Assembly"));
        }
    }
}
