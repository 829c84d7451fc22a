/*
 * Runs small nbasic programs end to end through Basic.Run and Basic.Start and checks the exit code
 * and printed text. The tests cover assignment and printing, operators inside strings, constructor
 * calls with nested arguments, and console control drawing. They also cover parse-error line
 * reports and the usage text. One test runs the program under the script tool with a fixed 80x24
 * terminal so that the escape sequences of a redraw can be counted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace nbasic.Tests
{
    public class StartTests
    {
        [Fact]
        public void LetAndPrintRunThroughThePipeline()
        {
            // Trace: x is 5 and y is 3, so (x + 1) * y prints 18. Unary minus binds to its
            // operand: -1 + 2 + 3 is 4, 2 * -3 * 4 is -24 and -x + 1 is -4. ?x prints 5, and .5 +
            // 1 prints 1.5.
            var (code, output) = Basic.Run("x = 2\nx += 3\nLet y = x - 1\ny -= 1\ns = \"a\"\nPrint s + \"b\"\nPrint (x + 1) * y\nPrint 2.5\nPrint -1 + 2 + 3\nPrint 2 * -3 * 4\nPrint -2 * 3\nPrint -x + 1\n?x\nIf 1<x Then Print .5 + 1\nEnd\n");
            Assert.Equal(0, code);
            Assert.Equal("ab\n18\n2.5\n4\n-24\n-6\n-4\n5\n1.5\n", output);
        }

        [Fact]
        public void QuotedOperatorsStayText()
        {
            // "-" and ";" inside quotes stay text, 5 - -2 gives 7, and a line ending in +
            // continues on the next line.
            Assert.Equal((0, "x-y\nx;y\n7\nx-y\n"), Basic.Run("a = \"x\"\nb = \"y\"\nPrint a + \"-\" + b\nPrint a + \";\" + b\nPrint 5 - -2\nPrint a + \"-\" +\n b\nEnd\n"));
        }

        [Fact]
        public void NewTakesNestedCallsAndCallsLeaveOutDefaultsAndLongNamesScanWhole()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "conn.txt"), "Data Source=a.db;");
            Assert.Equal((0, "0\n0\nnbasic.CuiControl\n********|\nab ab |\nabcdabcd|\n10\n"), Basic.Run(@"db = SQLite3.New(ReadFile(""conn.txt""), True)
Print db.Execute(""CREATE TABLE t (x INT)"")
db = SQLite3.New(""Data Source=b.db;"")
Print db.Execute(""CREATE TABLE t (x INT)"")
m = Mutex.New(""job"")
m.Lock()
m.Unlock()
c = CuiControl.New(""c"", 1, 2, 3)
Print TypeOf(c)
w = CuiWindow.New(0, 0, 4, 2)
w.Fill(Chr(42))
Print ""|""
c.SetText(""ab"", 1, 7, 0)
c.DrawLine(0, ""ab"", 1)
Print ""|""
c.SetText(""abcd"", 0, 7, 0)
c.DrawLine(0, ""abcd"", 2)
Print ""|""
Print WMI.ComputerSystem_NumberOfLogicalProcessors
End
", dir: dir));
            // On a terminal, aligned text and a redraw start at the field origin in the field's colours.
            File.WriteAllText(Path.Combine(dir, "w.bas"), "c = CuiControl.New(\"c\", 4, 2, 6)\nc.SetText(\"abc\", 0, 7, 0)\n" +
                "c.SetText(\"ab\", 2, 12, 0)\nTextColor(7, 0)\nc.Redraw()\n");
            var psi = new ProcessStartInfo("script", "-qec \"stty cols 80 rows 24; mono '" + Basic.Exe + "' w.bas\" /dev/null")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["TERM"] = "xterm";
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                // Splitting on the sequence yields three parts, so it appears exactly twice: once
                // when the right-aligned "ab" is set and once on Redraw. Cursor row 3, column 5 is
                // one-based, matching the control's zero-based position (4, 2).
                Assert.Equal(3, output.Split(new[] { "\x1b[3;5H\x1b[31m\x1b[40m    ab" }, System.StringSplitOptions.None).Length);
            }
        }

        [Fact]
        public void MisspeltStatementReportsItsLineAndExits9()
        {
            var (code, output) = Basic.Run("Print 1\nPrnt 2\n");
            Assert.Equal(9, code);
            Assert.Contains("Line=2 \"Parser\" ST001 \"A statement cannot start with this word.\" \"Prnt\"", output);
            // A verbatim string spanning two lines still advances the line count, so the misspelt
            // word is reported at Line=4.
            Assert.Contains("Line=4 \"Parser\" ST001", Basic.Run("x = @\"a\nb\"\nPrint x\nPrnt 2\n").output);
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndExits101()
        {
            var (code, output) = Basic.Start("", Basic.NewFolder());
            // With no file given, the program shows usage, which lists -check, and exits with 101.
            Assert.Equal(101, code);
            Assert.Contains("-check", output);
        }
    }
}
