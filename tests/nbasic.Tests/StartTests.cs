using Xunit;

namespace nbasic.Tests
{
    public class StartTests
    {
        [Fact]
        public void LetAndPrintRunThroughThePipeline()
        {
            var (code, output) = Basic.Run("x = 2\nx += 3\nLet y = x - 1\ny -= 1\ns = \"a\"\nPrint s + \"b\"\nPrint (x + 1) * y\nPrint 2.5\nEnd\n");
            Assert.Equal(0, code);
            Assert.Equal("ab\n18\n2.5\n", output);
        }

        [Fact]
        public void MisspeltStatementReportsItsLineAndExits9()
        {
            var (code, output) = Basic.Run("Print 1\nPrnt 2\n");
            Assert.Equal(9, code);
            Assert.Contains("Line=2 \"Parser\" ST001 \"A statement cannot start with this word.\" \"Prnt\"", output);
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndExits101()
        {
            var (code, output) = Basic.Start("", Basic.NewFolder());
            Assert.Equal(101, code);
            Assert.Contains("-check", output);
        }
    }
}
