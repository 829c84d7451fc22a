using System;
using System.Diagnostics;
using System.IO;

namespace nbasic.Tests
{
    /// <summary>
    /// Runs a BASIC program with the program's own start command (mono nbasic.exe [options] file.bas
    /// [args]) in a fresh working folder, and gives back its exit code and console output.
    /// </summary>
    public static class Basic
    {
        public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/nbasic/bin/Debug/net48/nbasic.exe"));

        static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe), "../../../../../stubs"));

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nbasic-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (int code, string output) Run(string source, string options = "", string args = "", string dir = null, int seconds = 30, string stdin = null)
        {
            dir = dir ?? NewFolder();
            File.WriteAllText(Path.Combine(dir, "test.bas"), source.Replace("\r\n", "\n"));
            return Start(options + " test.bas " + args, dir, seconds, stdin);
        }

        public static (int code, string output) Start(string arguments, string dir, int seconds = 30, string stdin = null)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Set for the program only: setting the test host's own environment while other tests
            // start processes can crash Mono. INCLUDE_BASIC: <file> includes come from the
            // program's lib/ folder; PATH: perl.exe and cscript.exe are the stand-ins in stubs/.
            psi.EnvironmentVariables["INCLUDE_BASIC"] = "lib";
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + psi.EnvironmentVariables["PATH"];
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                if (!p.WaitForExit(seconds * 1000))
                {
                    p.Kill();
                    throw new TimeoutException("nbasic did not end within " + seconds + "s: " + output.Result);
                }
                p.WaitForExit();
                return (p.ExitCode, (output.Result + err.Result).Replace("\r\n", "\n"));
            }
        }
    }
}
