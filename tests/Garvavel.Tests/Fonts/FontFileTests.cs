using System;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.Dwg;
using Garvavel.Core.Fonts;
using Xunit;

namespace Garvavel.Tests.Fonts
{
    public class FontFileTests
    {
        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "garvavel-font-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Archive_reports_a_folder_it_cannot_archive_and_goes_on_with_the_others()
        {
            string dir = NewDir();
            try
            {
                string blocked = Directory.CreateDirectory(Path.Combine(dir, "a")).FullName;
                string open = Directory.CreateDirectory(Path.Combine(dir, "b")).FullName;
                // A file holds the archive folder's name, so the folder cannot be made there.
                File.WriteAllText(Path.Combine(blocked, ShxArchiveService.ArchiveDirName), "");
                foreach (string folder in new[] { blocked, open })
                {
                    File.WriteAllText(Path.Combine(folder, "site.dxf"), "0\nEOF\n");
                    File.WriteAllText(Path.Combine(folder, "hebrew.shx"), "shx");
                }
                var scans = new[] { blocked, open }.Select((folder, i) => new DwgScanResult(
                    new DwgLink(i + 1, "site", DwgLinkKind.Link, Path.Combine(folder, "site.dxf"), true), true, DwgFileFormat.Dxf));

                var entries = new ShxArchiveService().Move(scans);

                Assert.Equal(new[] { ShxArchiveStatus.Error, ShxArchiveStatus.Moved }, entries.Select(e => e.Status).ToArray());
                Assert.Equal(blocked, entries[0].SourcePath);
                Assert.True(File.Exists(Path.Combine(blocked, "hebrew.shx")));
                Assert.True(File.Exists(Path.Combine(open, ShxArchiveService.ArchiveDirName, "hebrew.shx")));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
