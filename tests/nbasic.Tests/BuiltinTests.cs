/*
 * Checks the built-in functions of the BASIC runtime, group by group. Most tests hand a short
 * program to Basic.Run, which starts nbasic.exe on it in a fresh temporary folder, and compare the
 * exit code and the whole output (stdout followed by stderr) with an exact expected string. The
 * terminal test instead starts the program under script(1), so that ReadKey and the color escapes
 * see a terminal. The last test shows how failures are handled: a built-in that throws stops the
 * program with exit code 9 and the exception's message, while some built-ins report failure by
 * returning null or False.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// The built-ins of SystemCore, one short program per group.
    /// </summary>
    public class BuiltinTests
    {
        [Fact]
        public void ConsolePrintsFormatsWritesToStreamsAndReadsInput()
        {
            // The stdin text is written before stdin is closed, so Input() reads the line "typed".
            var (code, output) = Basic.Run(@"Print ""hi""
PrintF(""{0}!"", ""a"")
PrintF1(""{0}|"", 1)
PrintF2(""{0}-{1}"", 1, 2)
PrintF3(""{0}{1}{2}"", 1, 2, 3)
PrintF4(""{0}{1}{2}{3}"", 1, 2, 3, 4)
PrintF5(""{0}{1}{2}{3}{4}"", 1, 2, 3, 4, 5)
WriteLine($Stdout, ""out"")
Write($Stderr, ""err"")
TextColor(COLOR_RED, COLOR_BLACK)
TextColor(-1, 0)
Beep()
s = Input()
Print ""got "" + s
", stdin: "typed\n");
            Assert.Equal(0, code);
            // "err" comes last because Basic.Start appends all of stderr after all of stdout. With
            // output redirected, the expected string shows that TextColor and Beep add no escape
            // sequence and no bell.
            Assert.Equal("hi\na!\n1|\n1-2\n123\n1234\n12345\nout\ngot typed\nerr", output);
        }

        [Fact]
        public void ReadKeyTextColorAndBeepOnATerminal()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "test.bas"), "Print \"ready\"\nk = ReadKey()\nPrint \"key=\" + k\n" +
                "TextColor(COLOR_RED, COLOR_BLACK)\nPrint \"red\"\nTextColor(-1, 0)\nBeep()\n");
            // script(1) gives the program a terminal; the key is typed once the program is running.
            var psi = new ProcessStartInfo("script", "-qec \"mono '" + Basic.Exe + "' test.bas\" /dev/null")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = new StringBuilder();
                // Reading one character at a time until "ready" appears means the key arrives only
                // once the program is at ReadKey. The EndOfStream check ends the loop if the
                // program stops before printing it.
                while (!output.ToString().Contains("ready") && !p.StandardOutput.EndOfStream)
                    output.Append((char)p.StandardOutput.Read());
                p.StandardInput.Write("q");
                // Flush pushes the key through the pipe at once; ReadToEnd then collects the rest
                // of the output until the program exits.
                p.StandardInput.Flush();
                output.Append(p.StandardOutput.ReadToEnd());
                Assert.True(p.WaitForExit(30000));
                Assert.Contains("key=q", output.ToString());
                // ESC[31m and ESC[40m are the ANSI codes for a red foreground and a black
                // background, which TextColor(COLOR_RED, COLOR_BLACK) writes before the text on a
                // terminal.
                Assert.Contains("\x1b[31m\x1b[40mred", output.ToString());
                // Beep writes the BEL character when a terminal is attached.
                Assert.Contains("\a", output.ToString());
            }
        }

        [Fact]
        public void FilesAreWrittenAppendedReadAndLocked()
        {
            var (code, output) = Basic.Run(@"f = Open(""a.txt"", ""w"")
WriteLine(f, ""one"")
Write(f, ""two"")
Close(f)
f = Open(""a.txt"", ""a"")
LockFile(f)
WriteLine(f, "" 2"")
UnlockFile(f)
Close(f)
f = Open(""a.txt"", ""r"")
While Not Eof(f)
  Print ""<"" + ReadLine(f) + "">""
End While
Close(f)
WriteFile(""b.txt"", ""x"")
AppendFile(""b.txt"", ""y"")
Print ReadFile(""b.txt"")
");
            Assert.Equal(0, code);
            // Write leaves "two" without a line end, so the appended " 2" joins it as "two 2".
            // WriteFile followed by AppendFile gives "xy", and Print adds the final newline.
            Assert.Equal("<one>\n<two 2>\nxy\n", output);
        }

        [Fact]
        public void FilesAndFoldersAndPaths()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            // dir is passed so that a.txt, written beforehand, is in the program's working folder.
            // The program prints "back" only if Cwd() equals $CWD again after ChDir("..").
            var (code, output) = Basic.Run(@"Print Exists(""a.txt"") + "" "" + Exists(""no.txt"") + "" "" + IsDirectory(""a.txt"")
Print FileSize(""a.txt"")
Print Year(FileDate(""a.txt"")) > 2000
fi = GetFileInfo(""a.txt"")
Print fi.Length
Print MkDir(""sub"")
Print IsDirectory(""sub"")
Print FileAttr(""sub"")
Copy(""a.txt"", ""sub/b.txt"")
Move(""sub/b.txt"", ""sub/c.txt"")
fs = GetFiles(""sub"", ""*.txt"")
f0 = fs[0]
Print GetFileName(f0)
ds = GetDirectories(""."", ""*"")
d0 = ds[0]
Print GetFileName(d0)
ChDir(""sub"")
Print GetFileName(Cwd()) + "" "" + GetFileName(ParentDir(""c.txt""))
ChDir("".."")
If Cwd() = $CWD Then Print ""back""
Delete(""sub/c.txt"")
Copy(""a.txt"", ""e.txt"")
Erase(""e.txt"")
Copy(""a.txt"", ""t.txt"")
TrashBox(""t.txt"")
Print Exists(""sub/c.txt"") + "" "" + Exists(""e.txt"") + "" "" + Exists(""t.txt"")
Print RmDir(""sub"") + "" "" + RmDir(""sub"")
Print ChangeExtension(""x/a.txt"", "".bas"") + "" "" + GetExtension(""x/a.txt"") + "" "" + GetFileNameBody(""x/a.b.txt"")
Print GetDirectory(""x/a.txt"") + "" "" + GetFullPath(""a.txt"")
", dir: dir);
            Assert.Equal(0, code);
            // Traced: FileSize gives 5 for "hello". "sub sub" is the current folder's name and the
            // parent of c.txt resolved inside it. Delete, Erase and TrashBox each leave their file
            // gone (False False False). The second RmDir gives False instead of stopping.
            // GetFileNameBody drops only the last extension (a.b), and GetFullPath resolves
            // against the working folder.
            Assert.Equal("True False False\n5\nTrue\n5\nTrue\nTrue\n8\nc.txt\nsub\nsub sub\nback\nFalse False False\nTrue False\n" +
                "x/a.bas .txt a.b\nx " + Path.Combine(dir, "a.txt") + "\n", output);
        }

        [Fact]
        public void Strings()
        {
            var (code, output) = Basic.Run(@"s = ""  Hello, World  ""
t = Trim(s)
Print Len(s) + "" ["" + t + ""]["" + LTrim(s) + ""]["" + RTrim(s) + ""]""
Print Left(t, 5) + Right(t, 5) + Mid(t, 5, 3) + Substr(t, 1, 3) + ""["" + Left(t, 99) + Substr(t, 5, 99) + ""]""
Print InStr(t, 0, ""World"") + "" "" + InStr(t, 8, ""World"")
Print ToUpper(t) + ToLower(t) + Replace(t, ""World"", ""BASIC"")
a = Split(""a,b,c"", "","")
Print Len(a) + a[1]
Print Join(ToList(a), ""-"")
Print StripCRLF(""x"" + CRLF) + StripLF(""y"" + LF) + StripQuote(DQUOTE + ""q"" + DQUOTE) + StripQuote(SQUOTE + ""r"" + SQUOTE)
Print AddQuote(""a'b"", SQUOTE, True) + AddQuote(""c"", DQUOTE, False)
Print Asc(""A"") + "" "" + Chr(66) + "" "" + Hex(255) + "" "" + (Val(""10"") + 1) + "" "" + Val(""2.5"") * 2 + "" "" + Val(""&H1F"")
Print Format1(""<{0}>"", 1) + Format2(""{0}{1}"", 1, 2) + Format3(""{0}{1}{2}"", 1, 2, 3) + Format4(""{0}{1}{2}{3}"", 1, 2, 3, 4) + Format5(""{0:D2}{1}{2}{3}{4}"", 1, 2, 3, 4, 5)
Print Len(CR + LF + CRLF + TAB)
");
            Assert.Equal(0, code);
            // Traced: Len counts the two spaces on each side (16). Mid(t, 5, 3) and Substr(t, 1,
            // 3) count from 0, giving ", W" and "ell". Left and Substr with a length past the end
            // give empty strings ([]), unlike Mid past the end, which stops the program in the
            // last test. InStr is 0-based (7) and gives -1 when nothing is found from index 8.
            // AddQuote with True doubles the inner quote, Hex writes lower case, and {0:D2} pads 1
            // to 01.
            Assert.Equal("16 [Hello, World][Hello, World  ][  Hello, World]\nHelloWorld, Well[]\n7 -1\n" +
                "HELLO, WORLDhello, worldHello, BASIC\n3b\na-b-c\nxyqr\n'a''b'\"c\"\n65 B ff 11 5 31\n<1>121231234012345\n5\n", output);
        }

        [Fact]
        public void RegularExpressions()
        {
            var (code, output) = Basic.Run(@"r = Re(""[0-9]+"")
Print IsMatch(r, ""abc123"") + "" "" + IsMatch(r, ""abc"")
m = FindPattern(r, 0, ""ab12cd345"")
Print m[0] + "" "" + m[1] + "" "" + m[2]
m = FindPattern(r, 5, ""ab12cd345"")
Print m[2]
m = FindPattern(r, 0, ""none"")
Print IsNull(""m"")
a = Split(""a1b22c"", r)
Print Join(ToList(a), "","") + "" "" + Replace(""a1b22c"", r, ""#"")
");
            Assert.Equal(0, code);
            // FindPattern gives the index, length and text of the first match at or after the
            // start index (2, 2, "12"; from 5 it is "345"). IsNull takes the variable's name as a
            // string and is True after a failed search.
            Assert.Equal("True False\n2 2 12\n345\nTrue\na,b,c a#b#c\n", output);
        }

        [Fact]
        public void MathAndConversion()
        {
            var (code, output) = Basic.Run(@"Print Abs(-3) + "" "" + Abs(-2.5) + "" "" + Atn(1) * 4 + "" "" + Cos(0) + "" "" + Sin(0) + "" "" + Tan(0)
Print Exp(1) + "" "" + Log(E) + "" "" + Sqr(16) + "" "" + Round(2.6) + "" "" + Fix(2.7) + "" "" + Fix(-2.7) + "" "" + PI
r = Random()
If r >= 0.0 Then Print r < 1.0
Print Shift(1, 4, 0) + "" "" + Shift(-8, 1, 1) + "" "" + Shift(-8, 1, 2)
Print CBool(1) + "" "" + CBool(""False"") + "" "" + CByte(200) + "" "" + (CDbl(""2.5"") + 1) + "" "" + (CInt(""42"") + 1) + "" "" + CInt(2.6)
Print CLong(""9000000000"") + "" "" + CStr(12) + ""3 "" + Year(CDate(""2024-03-05 10:20:30"")) + "" "" + (CType(""12"", ""System.Int32"") + 1)
");
            Assert.Equal(0, code);
            // Shift's third argument picks the kind of shift. 0 shifts left (1 << 4 = 16); 1
            // shifts right as unsigned 32 bits (0xFFFFFFF8 >> 1 = 0x7FFFFFFC = 2147483644); 2
            // keeps the sign (-8 >> 1 = -4). Fix cuts toward zero (-2.7 gives -2), while Round and
            // CInt round 2.6 to 3.
            Assert.Equal("3 2.5 3.14159265358979 1 0 0\n2.71828182845905 1 4 3 2 -2 3.14159265358979\nTrue\n" +
                "16 2147483644 -4\nTrue False 200 3.5 43 3\n9000000000 123 2024 13\n", output);
        }

        [Fact]
        public void SortOfDecimalsAndMixedNumbers()
        {
            var (code, output) = Basic.Run(@"l = [0.5, 0.2, 0.9, 0.1]
SortDownTo(l)
Print Join(l, "","")
l = [3, 1.5, 2]
Sort(l)
Print Join(l, "","")
SortDownTo(l)
Print Join(l, "","")
Dim a[3]
a[0] = 3
a[1] = 1.5
a[2] = 2
Sort(a)
Print Join(ToList(a), "","")
SortDownTo(a)
Print Join(ToList(a), "","")
");
            Assert.Equal(0, code);
            // Decimals alone, and a mix of whole numbers and decimals, sort by value in both
            // directions, in lists and in Dim arrays alike.
            Assert.Equal("0.9,0.5,0.2,0.1\n1.5,2,3\n3,2,1.5\n1.5,2,3\n3,2,1.5\n", output);
        }

        [Fact]
        public void Dates()
        {
            var (code, output) = Basic.Run(@"d = GetDateTime(2024, 3, 5, 10, 20)
Print Year(d) + "" "" + Month(d) + "" "" + Day(d) + "" "" + Hour(d) + "" "" + Minute(d) + "" "" + Second(d) + "" "" + DayOfWeek(d)
a = After(GetDate(2024, 2, 28), 1, 2, 30)
b = Before(GetDate(2024, 2, 28), 28, 0, 0)
Print Day(a) + "" "" + Hour(a) + "" "" + Minute(a) + "" "" + Month(b) + "" "" + Day(b)
Print Hour(Utc(d)) + "" "" + Hour(LocalTime(Utc(d)))
n = Now()
Print Hour(Today()) + "" "" + TypeOf(n)
");
            Assert.Equal(0, code);
            // After adds days, hours and minutes: 2024-02-28 plus 1 day and 2:30 is 29 February,
            // since 2024 is a leap year. Before, going back 28 days, lands on 31 January. The
            // expected UTC hour is worked out from the test host's own time zone, so the test
            // holds in any zone.
            Assert.Equal("2024 3 5 10 20 0 Tuesday\n29 2 30 1 31\n" + System.TimeZoneInfo.ConvertTimeToUtc(
                new System.DateTime(2024, 3, 5, 10, 20, 0)).Hour + " 10\n0 System.DateTime\n", output);
        }

        [Fact]
        public void FailingBuiltinsStopWithWhatWentWrong()
        {
            var (code, output) = Basic.Run("Print 1\ns = ReadFile(\"missing.txt\")\nPrint 2\n");
            Assert.Equal(9, code);
            Assert.Contains("Could not find file", output);
            // Exit code 9 and the missing second Print show that a throwing built-in ends the
            // program at once with the exception's message.
            Assert.DoesNotContain("\n2\n", output);
            (code, output) = Basic.Run("Print Mid(\"abc\", 2, 5)\n");
            Assert.Equal(9, code);
            Assert.Contains("Index and length must refer to a location within the string", output);
            (code, output) = Basic.Run("f = Open(\"x.txt\", \"q\")\nPrint IsNull(\"f\")\nPrint MkDir(\"/proc/x\")\n");
            Assert.Equal("True\nFalse\n", output);
        }
    }
}
