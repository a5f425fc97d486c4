using System.Diagnostics;

namespace ImportAD.Tests
{
    /// <summary>
    /// Runs the built program in a child process, the way a user runs it.
    /// </summary>
    static class Run
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "README.md")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string SampleLdif => Path.Combine(Root, "stubs", "DirectoryServices", "corp.ldif");

        /// <summary>
        /// Runs ImportAD with the arguments; DIRECTORY_LDIF names the sample directory unless ldif is given.
        /// Returns the exit code and everything printed.
        /// </summary>
        public static (int Code, string Out) ImportAD(string ldif, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImportAD.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            psi.Environment["DIRECTORY_LDIF"] = ldif ?? SampleLdif;
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output + err.Result);
        }
    }
}
