/*
 * Runs the import tool from a fresh source tree into a farm folder, then checks which files land
 * in the team web's Shared Documents library and which totals are printed. The constructor writes
 * each source file with its own relative path as its content. Dispose deletes three folders: the
 * farm, the source, and the third folder handed to the tool, in which a debug run's debug.txt is
 * looked for.
 */
using System.IO;
using Xunit;

namespace QUAMEDOR.Tests
{
    // ImportFiles (003) run as the README runs it, on a copy of the example farm and a source tree:
    // readme.txt, Q&A.txt, Minutes/jan.txt and Plans & Budgets/2026/plan@v2.txt.
    public class ImportFilesTests : System.IDisposable
    {
        const string Exe = "003_QUAMEDORSPImportFiles/src/bin/Debug/net48/QUAMEDOR.SP.ImportFiles.exe";
        /// <summary>
        /// The farm's URL handling decodes %20, so this points at the folder "Shared Documents".
        /// </summary>
        const string Destination = "http://portal/sites/team/Shared%20Documents";
        readonly string farm = Repo.NewFolder("stubs/SharePoint/example");
        readonly string source = Repo.NewFolder();
        readonly string current = Repo.NewFolder();

        public ImportFilesTests()
        {
            Directory.CreateDirectory(Path.Combine(source, "Minutes"));
            Directory.CreateDirectory(Path.Combine(source, "Plans & Budgets", "2026"));
            foreach (string file in new[] { "readme.txt", "Q&A.txt", "Minutes/jan.txt", "Plans & Budgets/2026/plan@v2.txt" })
                File.WriteAllText(Path.Combine(source, file), file);
        }

        public void Dispose()
        {
            foreach (string dir in new[] { farm, source, current })
                Directory.Delete(dir, true);
        }

        string Import(params string[] args)
        {
            return Repo.Mono(Exe, farm, current, args);
        }

        bool InLibrary(string file)
        {
            return File.Exists(Path.Combine(farm, "portal/sites/team/Shared Documents", file));
        }

        [Fact]
        public void UploadsTheTopLevelFilesAndPrintsTheTotals()
        {
            string output = Import("-source", source, "-destination", Destination);

            Assert.True(InLibrary("readme.txt"));
            // This content check works because each file holds its own relative path.
            Assert.Equal("Q&A.txt", File.ReadAllText(Path.Combine(farm, "portal/sites/team/Shared Documents/Q&A.txt")));
            Assert.False(Directory.Exists(Path.Combine(farm, "portal/sites/team/Shared Documents/Minutes")));
            // Without -recursive only readme.txt and Q&A.txt are seen, hence 2 processed and 2
            // uploaded. No name changes because -replace is absent.
            Assert.Contains("Total Files Processed: 2\nTotal Files Uploaded: 2\nTotal Name Changes: 0\nTotal Errors: 0", output);
        }

        [Fact]
        public void ADefaultViewDestinationUploadsIntoTheLibrary()
        {
            // A URL of the library's default view must still resolve to the library root.
            Import("-source", source, "-destination", Destination + "/Forms/AllItems.aspx");
            Assert.True(InLibrary("readme.txt"));
        }

        [Fact]
        public void RecursiveBuildsTheSubfolderTree()
        {
            Assert.Contains("Total Files Uploaded: 4", Import("-source", source, "-destination", Destination, "-recursive"));
            Assert.True(InLibrary("Minutes/jan.txt"));
            Assert.True(InLibrary("Plans & Budgets/2026/plan@v2.txt"));
        }

        [Fact]
        public void ReplaceRenamesFilesAndFoldersAndCountsTheChanges()
        {
            string output = Import("-source", source, "-destination", Destination, "-recursive", "-replace");

            Assert.True(InLibrary("Q_A.txt"));
            Assert.True(InLibrary("Plans _ Budgets/2026/plan_v2.txt"));
            Assert.True(InLibrary("Minutes/jan.txt"));
            Assert.Contains("Changing name: Plans & Budgets to Plans _ Budgets", output);
            Assert.Contains("Total Name Changes: 3", output);
        }

        [Fact]
        public void DebugWritesTheStepsToDebugTxt()
        {
            Import("-source", source, "-destination", Destination, "-debug");

            Assert.Contains("Start uploading file: " + Path.Combine(source, "readme.txt"), File.ReadAllText(Path.Combine(current, "debug.txt")));
        }

        [Fact]
        public void HelpAndMissingPaths()
        {
            Assert.StartsWith("No Args\nA utility used for moving files from a UNC path, to a SharePoint document library.", Import());
            // With only -source given, the whole output must be exactly this one line.
            Assert.Equal("The source (-source) and destination (-destination) paths must be supplied.\n", Import("-source", source));
        }
    }
}
