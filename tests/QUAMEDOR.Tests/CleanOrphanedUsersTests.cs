/*
 * Runs the cleanup tool against a farm folder of its own and checks both what it prints and the
 * web.xml files it leaves behind. xUnit builds a new instance for each test, so each test starts
 * from its own farm, and Dispose deletes that farm afterwards. Web reads a web.xml from that farm
 * and Example reads the same file from the repository's example farm. Assert.Equal on the two
 * therefore shows that a run changed nothing.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace QUAMEDOR.Tests
{
    // CleanOrphanedUsers (002) run as the README runs it, on a copy of the example farm.
    public class CleanOrphanedUsersTests : System.IDisposable
    {
        const string Exe = "002_QUAMEDORSPCleanOrphanedUsers/src/bin/Debug/net48/QUAMEDOR.SP.CleanOrphanedUsers.exe";
        readonly string farm = Repo.NewFolder("stubs/SharePoint/example");

        public void Dispose()
        {
            Directory.Delete(farm, true);
        }

        string Clean(params string[] args)
        {
            return Repo.Mono(Exe, farm, farm, args);
        }

        string Web(string path = "")
        {
            // An empty path names the team web itself, while "projects" names its subweb.
            return File.ReadAllText(Path.Combine(farm, "portal/sites/team", path, "web.xml"));
        }

        string Example(string path = "")
        {
            return File.ReadAllText(Path.Combine(Repo.Root, "stubs/SharePoint/example/portal/sites/team", path, "web.xml"));
        }

        [Fact]
        public void HelpAndInputErrorsChangeNothing()
        {
            Assert.Contains("A utility used to clean up orphaned users from site collections", Clean());
            Assert.Contains("There was an error in the input arguments.", Clean("-site", "http://portal/sites/team", "-recursive", "-unknown"));
            Assert.Contains("The Web application at http://portal/nowhere could not be found.", Clean("-site", "http://portal/nowhere"));
            // None of the three runs above, for help, a bad argument and a missing web, may write
            // to either web.
            Assert.Equal(Example(), Web());
            Assert.Equal(Example("projects"), Web("projects"));
        }

        [Fact]
        public void TestModeNamesTheOrphanedUsersAndChangesNothing()
        {
            string output = Clean("-site", "http://portal/sites/team", "-testmode", "-cleanalerts");

            Assert.Contains("List Name: Shared Documents\nUser to delete: CONTOSO\\bob\n", output);
            Assert.Contains("Folder Name: Reports\nUser to delete: CONTOSO\\dave\n", output);
            Assert.Contains("Site Name: team\nUser to delete: CONTOSO\\bob\n", output);
            // The subweb inherits its permissions, so the orphaned user's alert there is listed,
            // while the alerts Team news and Milestones must not be.
            Assert.Contains("Subweb with inherited permissions: Projects\n    -delete alert: Project updates", output);
            Assert.DoesNotContain("Team news", output);
            Assert.DoesNotContain("Milestones", output);
            Assert.Contains("Group Name: Team Members\nUser to delete: CONTOSO\\dave\n", output);
            // These accounts must never be reported: an existing user, a built-in Windows account
            // and a domain group.
            Assert.DoesNotContain("alice", output);
            Assert.DoesNotContain("NT AUTHORITY", output);
            Assert.DoesNotContain("Staff", output);
            Assert.Equal(Example(), Web());
        }

        [Fact]
        public void CleanRemovesExactlyTheOrphanedUsersAndTheirAlerts()
        {
            Clean("-site", "http://portal/sites/team", "-cleanalerts");

            Assert.DoesNotContain("CONTOSO\\bob", Web());
            Assert.DoesNotContain("CONTOSO\\dave", Web());
            foreach (string kept in new[] { "<user login=\"CONTOSO\\alice\" />", "NT AUTHORITY\\LOCAL SERVICE", "<user login=\"CONTOSO\\Staff\" domainGroup=\"true\" />",
                "<assign login=\"Team Members\" />", "<assign login=\"CONTOSO\\Staff\" />", "title=\"Team news\"" })
                Assert.Contains(kept, Web());
            // Without -recursive the subweb keeps its users, yet -cleanalerts still removes the
            // orphaned user's alert there.
            Assert.DoesNotContain("Project updates", Web("projects"));
            Assert.Contains("CONTOSO\\erin", Web("projects"));
            // A second test-mode run finds nothing left, and it is expected to say so four times,
            // once for each kind of report (list, folder, site, group) seen in the test-mode
            // output.
            Assert.Equal(4, Regex.Matches(Clean("-site", "http://portal/sites/team", "-testmode"), "No users to remove.").Count);
        }

        [Fact]
        public void RecursiveCleansTheSubwebsUsers()
        {
            Assert.Contains("Site: projects\nRemoved user: CONTOSO\\erin", Clean("-site", "http://portal/sites/team", "-recursive"));
            Assert.DoesNotContain("CONTOSO\\erin", Web("projects"));
            // carol stays, so the recursive run removes only the orphaned account from the subweb.
            Assert.Contains("CONTOSO\\carol", Web("projects"));
        }
    }
}
