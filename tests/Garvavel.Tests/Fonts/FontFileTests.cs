/*
 * Tests two font services against real temporary folders. ShxFontMapWriter adds recommendations
 * over two writes while keeping the user's existing lines, including non-ASCII text, at the head
 * of the map. ShxArchiveService.Move reports one status per scanned folder: a folder whose archive
 * directory cannot be created is marked Error and keeps its SHX, and the next folder's SHX is
 * still moved. Each test makes its own directory and deletes it in finally.
 */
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
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each call gets a folder no other
        /// run shares.
        /// </summary>
        private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvavel-font-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void Font_map_keeps_the_users_non_ascii_lines_across_writes()
        {
            string dir = NewDir();
            try
            {
                string map = Path.Combine(dir, "shxfontmap.txt");
                // UTF8Encoding(false) writes no byte-order mark, so the StartsWith check below
                // compares against the comment line's first character.
                File.WriteAllText(map, "# גופנים של המשרד\nromans.shx\tArial\n", new UTF8Encoding(false));
                var writer = new ShxFontMapWriter();

                writer.Apply(map, new[] { new FontRecommendation("hebrew.shx", "David", RecommendationConfidence.High, "test") });
                // This second write must add heb2.shx without dropping the hebrew.shx line from
                // the first write.
                writer.Apply(map, new[] { new FontRecommendation("heb2.shx", "Miriam", RecommendationConfidence.High, "test") });

                string text = File.ReadAllText(map, Encoding.UTF8);
                Assert.StartsWith("# גופנים של המשרד\nromans.shx\tArial\n", text);
                Assert.Equal("David", writer.Read(map).GetFont("hebrew.shx"));
                Assert.Equal("Miriam", writer.Read(map).GetFont("heb2.shx"));
            }
            finally { Directory.Delete(dir, true); }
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

                // Statuses come back in scan order, so the blocked folder fails first and the open
                // one is moved second; the blocked folder's hebrew.shx stays where it was.
                Assert.Equal(new[] { ShxArchiveStatus.Error, ShxArchiveStatus.Moved }, entries.Select(e => e.Status).ToArray());
                Assert.Equal(blocked, entries[0].SourcePath);
                Assert.True(File.Exists(Path.Combine(blocked, "hebrew.shx")));
                Assert.True(File.Exists(Path.Combine(open, ShxArchiveService.ArchiveDirName, "hebrew.shx")));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
