using System;
using System.IO;
using Xunit;

namespace nbasic.Tests
{
    public class OptionTests
    {
        [Fact]
        public void PreprocessorIncludesDefinesAndSelectsLines()
        {
            string dir = Basic.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "lib"));
            File.WriteAllText(Path.Combine(dir, "lib", "util.bas"), "Print \"util\"\n");
            File.WriteAllText(Path.Combine(dir, "inc.bas"), "Print \"inc\"\n");
            string src = "#include \"inc.bas\"\n#include <util.bas>\n#define MAX 3\nPrint MAX\nMAXIMUM = 7\nPrint MAXIMUM\n" +
                "#if DEBUG\nPrint \"debug\"\n#else\nPrint \"release\"\n#endif\n#define ON\n#undef ON\n#if ON\nPrint \"on\"\n#endif\nEnd\n";
            // util.bas exists only under lib, so the angle-bracket include finds it there. #define
            // replaces MAX as a whole word but leaves MAXIMUM alone. A bare "-define" with no name
            // defines nothing, so the release line runs as with no option. After #undef, #if ON is
            // false.
            Assert.Equal((0, "inc\nutil\n3\n7\nrelease\n"), Basic.Run(src, dir: dir));
            Assert.Equal((0, "inc\nutil\n3\n7\ndebug\n"), Basic.Run(src, "-define=DEBUG", dir: dir));
            Assert.Equal((0, "inc\nutil\n3\n7\nrelease\n"), Basic.Run(src, "-define", dir: dir));
        }

        [Fact]
        public void PragmaStdlibTurnsTheLibraryOnAndOff()
        {
            Assert.Equal((0, "True\n2\n"), Basic.Run("#pragma stdlib yes\nPrint $Stdlib\nPrint Len(\"ab\")\nEnd\n"));
            string dir = Basic.NewFolder();
            // With the library turned off, Len is not a known routine. The program exits 9 and
            // reports IP002 both in its output and in test.log.
            var off = Basic.Run("#pragma stdlib no\nPrint Len(\"ab\")\nEnd\n", dir: dir);
            Assert.Equal(9, off.code);
            Assert.Contains("IP002: The name called is not a Sub or Function.", off.output);
            Assert.Contains("IP002 The name called is not a Sub or Function. Len", File.ReadAllText(Path.Combine(dir, "test.log")));
            // Lines skipped by #if still count, so the misspelt word on the fifth line is reported
            // at Line=5.
            Assert.Contains("Line=5 \"Parser\" ST001", Basic.Run("#pragma stdlib no\n#if X\nPrnt 2\n#endif\nPrnt 3\n").output);
        }

        [Fact]
        public void MissingIncludeIsLoggedWithItsMessage()
        {
            string dir = Basic.NewFolder();
            Assert.Equal((0, "1\n"), Basic.Run("#include \"nothere.bas\"\n#pragma stdlib maybe\nPrint 1\nEnd\n", dir: dir));
            Assert.Contains("E004 The included file could not be read: ", File.ReadAllText(Path.Combine(dir, "test.log")));
            Assert.Contains("Warning: 2 : PreProcessor : #pragma stdlib expects yes or no", File.ReadAllText(Path.Combine(dir, "test.log")));
        }

        [Fact]
        public void UsageAndVersionShowTheAssemblyVersion()
        {
            Assert.Contains(" 1.0.0\n", Basic.Start("", Basic.NewFolder()).output);
            Assert.Equal((0, "1.0.0\n"), Basic.Run("Print VERSION\nEnd\n"));
        }

        [Fact]
        public void CheckBuildsWithoutRunning()
        {
            // -check ends with code 100 and no output when the program builds, and with 9 when it
            // does not.
            Assert.Equal((100, ""), Basic.Run("Print 1\nEnd\n", "-check"));
            Assert.Equal(9, Basic.Run("Prnt 1\n", "-check").code);
            // Here "-check" comes after the source as a program argument, so the program runs and
            // prints it as $Args[0].
            Assert.Equal((0, "-check\n"), Basic.Run("Print $Args[0]\nEnd\n", "", "-check"));
            string listed = Basic.Run("Print 1\nEnd\n", "-token -syntax -check").output;
            Assert.Contains("(Print, KEYWORD, 1)\n", listed);
            Assert.Contains("Statement: PRINT; line=1; level=0\n", listed);
        }

        [Fact]
        public void SavedIlRunsWithTheSameOutput()
        {
            string dir = Basic.NewFolder();
            string src = "f = Function(a)\nReturn a + 1\nEnd Function\nPrint f(Eval(\"1+1\"))\nPrint $Args[0]\nPrint $Data\nEnd\nd1\n";
            // -save runs the program and also writes test.bil. Starting test.bil with a new
            // argument gives the same results, including the $Data text from after End, with "y"
            // in place of "x".
            Assert.Equal((0, "3\nx\nd1\n"), Basic.Run(src, "-save", "x", dir));
            Assert.Equal((0, "3\ny\nd1\n"), Basic.Start("test.bil y", dir));
            // The debugger reads keys from a terminal, which script gives it. A .bil file has no
            // source lines; break points outside the IL are not set.
            var psi = new System.Diagnostics.ProcessStartInfo("script", "-qfec \"mono '" + Basic.Exe + "' -debug test.bil y\" /dev/null")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["TERM"] = "xterm";
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                // Standard input is closed right after the keys are written so that the debugger
                // sees end of input. Its output goes through a terminal, which is why the expected
                // lines end in \r\n.
                p.StandardInput.Write("/-Lb-1\rr99999\rc");
                p.StandardInput.Close();
                // The process is killed if it has not ended within 30 seconds, and the assert
                // message then carries whatever output was read.
                bool ended = p.WaitForExit(30000);
                if (!ended) p.Kill();
                Assert.True(ended && p.ExitCode == 0, output.Result);
                Assert.Contains("\nNo source informations.\r\n", output.Result);
                Assert.Contains("\n3\r\ny\r\nd1\r\n", output.Result);
            }
        }

        [Fact]
        public void BeginRunsOnlyTheNamedBlocks()
        {
            string src = "Begin A\nPrint \"A\"\nEnd\nBegin B\nPrint \"B\"\nEnd\nPrint \"main\"\nEnd\n";
            // Only block B runs; block A is skipped, while the code outside any Begin block still
            // prints "main".
            Assert.Equal((0, "B\nmain\n"), Basic.Run(src, "-begin=B"));
        }

        [Fact]
        public void MissingOrMisnamedFileAndNologErrorExit9()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "test.txt"), "Print 1\n");
            // A missing file exits 9 and names the file in the output. A file with a .txt
            // extension is also refused with 9. -nolog does not change the exit code of a parse
            // error.
            var missing = Basic.Start("nofile.bas", dir);
            Assert.Equal(9, missing.code);
            Assert.Contains("nofile.bas", missing.output);
            Assert.Equal(9, Basic.Start("test.txt", dir).code);
            Assert.Equal(9, Basic.Run("Prnt 1\n", "-nolog").code);
        }
    }
}
