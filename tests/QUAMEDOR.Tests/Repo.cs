using System;
using System.Diagnostics;
using System.IO;

namespace QUAMEDOR.Tests
{
    // The repository's folder, and the programs started there as the README starts them.
    static class Repo
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "QUAMEDOR.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // A new temporary folder holding a copy of the repository's folder from (or empty).
        public static string NewFolder(string from = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "quamedor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (from != null)
                Run(Command("cp", Root, "-r", from + "/.", dir));
            return dir;
        }

        public static ProcessStartInfo Command(string file, string workingDirectory, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            return start;
        }

        public static string Run(ProcessStartInfo start)
        {
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Runs a console tool's built exe under Mono on the farm, in the folder workingDirectory.
        public static string Mono(string exe, string farm, string workingDirectory, params string[] args)
        {
            ProcessStartInfo start = Command("mono", workingDirectory, args);
            start.ArgumentList.Insert(0, Path.Combine(Root, exe));
            start.Environment["SHAREPOINT_ROOT"] = farm;
            return Run(start);
        }
    }
}
