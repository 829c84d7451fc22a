/*
 * Runs nbasic programs for loops, branches, conditions, procedures, constants and collections and
 * compares the whole printed output. The local Run helper requires exit code 0 and returns the
 * output. A theory at the end checks that unclosed or misplaced blocks and bad expressions give
 * exit code 9 and a message naming the parser or scanner and the line.
 */
using Xunit;

namespace nbasic.Tests
{
    public class StatementTests
    {
        /// <summary>
        /// On a nonzero exit code the assertion fails with the program's output as its message, so
        /// the error text shows in the test report.
        /// </summary>
        static string Run(string source)
        {
            var (code, output) = Basic.Run(source);
            Assert.True(code == 0, output);
            return output;
        }

        [Fact]
        public void Loops()
        {
            // Trace: the sum is 3 × (1+2+3+4) = 30. Stepping by -3 from 10 gives 10 and 7, since 4
            // is below 5. n reaches 3, the Do loop brings it to 0, then 6, then 6 × 3 / 2 = 9. The
            // last loop skips 2 and leaves at 5, printing 1, 3 and 4.
            Assert.Equal("30\n10\n7\n1\n2\n3\na\n10\n20\n3\n0\n6\n9\n1\n3\n4\n", Run(@"
sum = 0
For i = 1 To 3
  For j = 1 To 4
    sum += j
  Next j
Next
Print sum
For k = 10 To 5 Step -3
  Print k
Next
lst = [1, 2, 3]
For Each v In lst
  Print v
Next
h = {""a"": 1}
For Each kv In h
  Print kv.Key
Next
For Each r In 1 .. 2
  Print r * 10
Next
n = 0
While n < 3
  n += 1
End While
Print n
Do
  n -= 1
Loop While n > 0
Print n
Do
  n += 2
Loop Until n >= 6
Print n
n *= 3
n /= 2
Print n
For i = 1 To 10
  If i = 2 Then
    Continue For
  End If
  Exit For If i > 4
  Print i
Next
"));
        }

        [Fact]
        public void Branches()
        {
            Assert.Equal("mid\nge\nfive\nelse\nempty\nin gosub\nback\nafter goto\n", Run(@"
x = 5
If x > 7 Then
  Print ""big""
ElseIf x > 1 Then
  Print ""mid""
Else
  Print ""small""
End If
If x < 3 Then Print ""lt"" Else Print ""ge""
Select Case x
  Case 1
    Print ""one""
  Case 5
    y = ""five""
    Print y
End Select
Select x
  Case 2
    Print ""two""
  Case Else
    Print ""else""
End Select
e = """"
If e = """" Then Print ""empty""
Gosub 100
Print ""back""
Goto 200
Print ""skipped""
100 Print ""in gosub""
Return
200 Print ""after goto""
"));
        }

        [Fact]
        public void ConditionsArgumentsAndTheScopesOfBranches()
        {
            // The While loop runs once: s becomes "xy" after printing a = 2. b counts down from 3
            // to 0. Omitted parameters take their defaults: G prints "Hi Bob!" and F(1, 2) is
            // 1+2+100 = 103. H assigns s, but Main's own v is still "mine" afterwards.
            Assert.Equal("and\nbracket\n2\n0\nHi Bob!\n103\n7\n3\n4\nA\nmine\n", Run(@"
a = 2
b = 3
s = ""x""
If a > 5 Or b < 2 Then
  Print ""or""
ElseIf (a > 1 And s = ""x"") Then
  Print ""and""
End If
If (a < 5) Then
  Print ""bracket""
End If
While a < 4 And s <> ""xy""
  s = s + ""y""
  Print a
  a += 1
End While
Do
  b -= 1
Loop Until b < 1 Or a > 9
Print b
Sub G(who, word = ""Hello"", mark = ""!"")
  Print word + "" "" + who + mark
End Sub
G(""Bob"", ""Hi"")
Function F(x, y = 10, z = 100)
  Return x + y + z
End Function
Print F(1, 2)
f = Function(p, q)
  Return p - q
End Function
Print f(10, 3)
OnPair = Sub(p, q)
  Print p
  Print q
End Sub
PostEvent(""OnPair"", ToArray([3, 4]))
DoEvents()
Function H(route, v)
  s = """"
  If route = ""a"" Then
    s = ""A""
  ElseIf route = ""b"" Then
    s = ""B"" + v
  End If
  Return s
End Function
Sub Main()
  v = ""mine""
  Print H(""a"", ""theirs"")
  Print v
End Sub
Main()
"));
        }

        [Fact]
        public void ProceduresConstantsAndCollections()
        {
            // 5! is 120. Hash keys given as numbers are found by their text form, so nh["2"] gives
            // "b". a[0] + a[1] is 7 + 8 = 15, and inside Locals b[1] + k[0] is 5 + 9 = 14.
            Assert.Equal("120\nHi Bob\nHello Ann\n101\nsub got q\n10\n15\n42\nb\n6\n14\n", Run(@"
Function Fact(n)
  Dim r = 1
  If n > 1 Then
    r = n * Fact(n - 1)
  End If
  Return r
End Function
Sub Hello(name, greeting = ""Hi"")
  Print greeting + "" "" + name
End Sub
Print Fact(5)
Call Hello(""Bob"")
Hello(""Ann"", ""Hello"")
f = Function(a)
  Return a + 100
End Function
Print f(1)
g = Sub(b)
  Print ""sub got "" + b
End Sub
g(""q"")
Const LIMIT = 10
Print LIMIT
Dim a[3]
a[0] = 7
i = 1
a[i] = 8
Print a[0] + a[1]
h = {""k"": 1}
h[""k""] = 42
Print h[""k""]
nh = {1: ""a"", 2: ""b""}
Print nh[""2""]
Dim l = [4, 5, 6]
Print l[2]
Sub Locals()
  Dim b[2]
  b[1] = 5
  k = [1, 2]
  k[0] = 9
  Print b[1] + k[0]
End Sub
Locals()
"));
        }

        [Fact]
        public void AssertStopsAndEndKeepsItsData()
        {
            // A failing Assert prints the failed line's number and stops the program with exit
            // code 0. The text after End is available as $Data.
            Assert.Equal("Asserted on 2\n", Run("x = 2\nAssert x = 3\nPrint \"after\"\n"));
            Assert.Equal("line one\nline two\n", Run("Print $Data\nEnd\nline one\nline two\n"));
        }

        [Theory]
        [InlineData("For i = 1 To 3\n  Print i\n", "Line=1 \"Parser\" ST010")]
        [InlineData("x = 1\nIf x = 1 Then\n  Print x\n", "Line=2 \"Parser\" ST007")]
        [InlineData("x = 1\nCase 1\n", "Line=2 \"Parser\" ST015")]
        [InlineData("Print 1\ns = @\"abc\n", "Line=2 \"Scanner\" E014")]
        [InlineData("Print 1\ns = `echo hi\n", "Line=2 \"Scanner\" E011")]
        [InlineData("Sub S(a)\n  Print a\nEnd Sub\nS(a: *)\n", "Line=4 \"Parser\" EX001")]
        [InlineData("h = {x: 5}\nh2 = 3\nPrint 1\n", "Line=1 \"Parser\" EX001")]
        public void UnclosedOrMisplacedBlocksAreReported(string source, string message)
        {
            // Each case is expected to fail the build with exit code 9 and to name the reporting
            // stage, the code and the line.
            var (code, output) = Basic.Run(source);
            Assert.Equal(9, code);
            Assert.Contains(message, output);
        }
    }
}
