/*
 * Writes values and a formula into a text-backed workbook in one BASIC run, then reopens it in a
 * second run in the same folder to show they were saved. A missing workbook stops the program with
 * the file error.
 */
using System.IO;
using Xunit;

namespace nbasic.Tests
{
    public class ExcelTests
    {
        [Fact]
        public void ValuesAndFormulasAreSavedAndReadInTheNextRun()
        {
            string dir = Basic.NewFolder();
            // The workbook file names its two sheets in brackets.
            File.WriteAllText(Path.Combine(dir, "book.txt"), "[Sheet1]\n[Sheet2]\n");
            var first = Basic.Run(@"x = ExcelClass.New(""book.txt"", False)
x.SetValue(0, 0, 5)
x.SetValue(""B2"", ""hello"")
x.SetValue(1, 0, ""=A1*2+1"")
Print x.GetValue(""A1"")
Print x.GetValue(1, 1)
Print x.GetValue(1, 0)
Print x.GetExpr(1, 0)
x.set_Sheet(1)
x.SetValue(""A1"", ""second"")
Print x.Sheet
x.Close()
", dir: dir);
            // The formula =A1*2+1, with A1 = 5, reads back as 11 through GetValue and as its text
            // through GetExpr. Sheet prints 1 after set_Sheet(1).
            Assert.Equal((0, "5\nhello\n11\n=A1*2+1\n1\n"), first);
            var second = Basic.Run(@"x = ExcelClass.New(""book.txt"", False)
Print x.GetValue(0, 0)
Print x.GetValue(""B2"")
Print x.GetExpr(1, 0)
x.set_Sheet(1)
Print x.GetValue(0, 0)
x.Close()
", dir: dir);
            Assert.Equal((0, "5\nhello\n=A1*2+1\nsecond\n"), second);
        }

        [Fact]
        public void OpeningAMissingWorkbookReportsTheError()
        {
            var (code, output) = Basic.Run("x = ExcelClass.New(\"missing.txt\", False)\nPrint \"after\"\n");
            Assert.NotEqual(0, code);
            Assert.Contains("Could not find file", output);
            Assert.Contains("missing.txt", output);
            Assert.DoesNotContain("after", output);
        }
    }
}
