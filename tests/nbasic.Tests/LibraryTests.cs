/*
 * Runs short nbasic programs that exercise the SystemCore built-ins and checks each program's exit
 * code and printed text. Every test goes through Basic.Run, which returns the program's exit code
 * and its captured output. Tests that need files on disk first create them in a folder from
 * Basic.NewFolder and run the program there. The last theory feeds failing calls and checks that
 * each one ends the program with code 9.
 */
using System;
using System.IO;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// The built-ins of SystemCore, one short program per group.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void ListsArraysAndHashesAreChangedInPlace()
        {
            // Trace of the list steps. [3,1,2] becomes [3,1,2,5,7,8] after AddItem and AddRange.
            // InsertAt puts 9 at the front and RemoveAt(l, 0) takes it off again. RemoveRange(l,
            // 4, 5) leaves 3,1,2,5, so both indices 4 and 5 are removed.
            var (code, output) = Basic.Run(@"l = [3, 1, 2]
AddItem(l, 5)
AddRange(l, [7, 8])
InsertAt(l, 9, 0)
RemoveAt(l, 0)
RemoveRange(l, 4, 5)
Print Join(l, "","")
Print Find(l, 0, 2)
Sort(l)
Print Join(l, "","")
SortDownTo(l)
Reverse(l)
Print Join(l, "","")
Print Join(ToList(Slice(l, 1, 2)), "","")
Print LastIndex(l)
For Each i In Range(1, 3)
  Print i
Next
a = ToArray([""b"", ""a""])
Sort(a)
Print a[0]
h = {""b"": 2, ""a"": 3, ""c"": 1}
SortKey(h)
For Each k In h
  Print k
Next
SortByValue(h)
For Each k In h
  Print k
Next
Clear(l)
Print Len(l)
");
            Assert.Equal(0, code);
            // Sort gives 1,2,3,5, and SortDownTo followed by Reverse gives it back. Slice(l, 1, 2)
            // yields elements 1 and 2, so "2,3". LastIndex is 3 for four items. Iterating a hash
            // yields [key, value] pairs, in key order after SortKey and in value order after
            // SortByValue.
            Assert.Equal("3,1,2,5\n2\n1,2,3,5\n1,2,3,5\n2,3\n3\n1\n2\n3\na\n[a, 3]\n[b, 2]\n[c, 1]\n[c, 1]\n[b, 2]\n[a, 3]\n0\n", output);
        }

        [Fact]
        public void VariablesAreReadWrittenByNameAndDropped()
        {
            // Assigning 9 to r, which holds Ref("x"), writes through to x, so the fourth printed
            // value is 9 rather than 8.
            var (code, output) = Basic.Run(@"x = 5
y = Nothing
Print GetValue(""x"")
PutValue(""x"", 7)
Print x
r = Ref(""x"")
PutRef(Ref(""x""), 8)
Print GetRef(Ref(""x""))
r = 9
Print x
Print IsSet(""x"")
Print IsNull(""y"")
SetReadOnly(""x"", True)
Print IsReadOnly(""x"")
g = GetGlocalVars()
Print Len(g) > 0
z = 1
UnloadVar(""z"")
w = 2
DropVar(""w"")
Print IsSet(""z"") Or IsSet(""w"")
Sub S()
  Print SaveAsVars({""p"": 3})
  Print p
End Sub
S()
");
            Assert.Equal(0, code);
            // The single False is for IsSet("z") Or IsSet("w"), which shows that both UnloadVar
            // and DropVar remove a variable. Inside S, SaveAsVars prints True, and the hash key p
            // then reads as a variable with value 3.
            Assert.Equal("5\n7\n8\n9\nTrue\nTrue\nTrue\nTrue\nFalse\nTrue\n3\n", output);
        }

        [Fact]
        public void RoutinesAreCalledByAddressAndExpressionsEvaluated()
        {
            // Invoke takes a routine address, a flag and an argument list. The test passes False
            // when calling the Function, whose result 9 is printed, and True when calling the Sub.
            // AddressOf returns -1 for a name with no routine, and Eval applies precedence, so
            // 1+2*3 gives 7.
            var (code, output) = Basic.Run(@"Function Sq(x)
  Return x * x
End Function
Sub Hi(n)
  Print ""hi "" + n
End Sub
Print Invoke(AddressOf(""Sq""), False, [3])
Invoke(AddressOf(""Hi""), True, [""bob""])
Print AddressOf(""Nope"")
Print Eval(""1+2*3"")
");
            Assert.Equal(0, code);
            Assert.Equal("9\nhi bob\n-1\n7\n", output);
        }

        [Fact]
        public void DiagnosisReportsStorageStacksAndIL()
        {
            var (code, output) = Basic.Run(@"x = 1
Print Diagnosis.GetGlobalCount() > 10
Print Diagnosis.GetLastAddress() > Diagnosis.GetSystemLastAddress()
Print Diagnosis.GetLocalDepth()
Print Diagnosis.AccStackDepth()
Print Diagnosis.PeekAccStackTop()
Print Diagnosis.PeekCallStackTop() > 0
Print Diagnosis.GetGlobalSymbolDef(""x"")
Print Diagnosis.DumpGlobalStorage()
Print Diagnosis.DumpIL(0, 0)
d = Diagnosis.CallStackDepth()
Sub S()
  Dim y = 2
  Print Diagnosis.GetLocalDepth()
  Print Diagnosis.GetLocalCount(0)
  Print Diagnosis.DumpLocalStorage(0)
  Print Diagnosis.CallStackDepth() - d
End Sub
S()
");
            Assert.Equal(0, code);
            // At top level the local depth and the accumulator stack depth are both 0, and the top
            // of the accumulator stack prints as Nothing. For x = 1 the symbol definition shows
            // type=1 and value=1.
            Assert.StartsWith("True\nTrue\n0\n0\nNothing\nTrue\nSymbolDef type=1  value=1  readOnly=False \n", output);
            Assert.Contains("\nx: SymbolDef type=1  value=1  readOnly=False \n", output);
            // The IL dump starts at address 00000 with a GSYM for $ConnectionString, which comes
            // before any instruction of the program itself.
            Assert.Contains("\n00000: GSYM \"$ConnectionString\"", output);
            // Inside S the local depth is 1, local storage 0 holds only y, and the call stack is
            // one frame deeper than at top level.
            Assert.EndsWith("\n1\n1\ny: SymbolDef type=1  value=2  readOnly=False \n1\n", output);
        }

        [Fact]
        public void DataIniFilesAndConnectionStringsAreRead()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "ConnString.ini"), "Data Source=a.db;\nVersion=3;\n");
            File.WriteAllText(Path.Combine(dir, "app.ini"), "; comment\ntop=1\nx=2\n[db]\nhost = localhost\nconn = a=b;c=d\n");
            // SaveData writes the current values of variables named by the hash keys where such
            // variables exist (a is 5, d is the quoted text). Otherwise it writes the hash's own
            // values (b and c). The file is a JSON-like text with a trailing comma.
            var (code, output) = Basic.Run(@"a = 5
d = ""1:2, """"x"""" {y}""
Print SaveData(""s.dat"", {""a"": 1, ""b"": ""q"", ""c"": 2.5, ""d"": 0})
Print ReadFile(""s.dat"")
a = 0
b = """"
c = 0
d = 0
Print LoadData(""s.dat"")
Print a
Print b
Print c
Print d
Print LoadData(""missing.dat"")
ini = ReadIniFile(""app.ini"")
Print ini[""top""] + ini[""x""]
Print ini[""db.host""]
Print ini[""db.conn""]
Print ReadConnString(""ConnString.ini"")
Print $ConnectionString
", dir: dir);
            Assert.Equal(0, code);
            // LoadData brings back the saved values, and quotes inside d survive the round trip. A
            // missing file gives False. Ini values are text, so top + x is "12". Keys under [db]
            // take the prefix "db.", spaces around the first = are trimmed, and a value keeps any
            // later = signs. ReadConnString joins the file's lines and also fills
            // $ConnectionString.
            Assert.Equal("True\n{\"a\":5,\"b\":\"q\",\"c\":2.5,\"d\":\"1:2, \"\"x\"\" {y}\",}\n\nTrue\n5\nq\n2.5\n1:2, \"x\" {y}\nFalse\n12\nlocalhost\na=b;c=d\n"
                + "Data Source=a.db;Version=3;\nData Source=a.db;Version=3;\n", output);
        }

        [Fact]
        public void TimerSignalsAnAsyncEvent()
        {
            var (code, output) = Basic.Run(@"ev = AsyncEvent()
f = Sub()
  Print ""tick""
  AsyncSignal(ev)
End Sub
t = SetTimeout(f, 100000, 50)
AsyncWait(ev, 10000)
Sleep(20)
AsyncWait(ev, 50)
Print ""done""
");
            Assert.Equal(0, code);
            // Only one "tick" may appear before "done". The first wait ends when the timer routine
            // signals ev, and the second wait returns within its 50 ms limit.
            Assert.Equal("tick\ndone\n", output);
        }

        [Fact]
        public void ArgumentsEnvironmentVersionAndAbort()
        {
            var (code, output) = Basic.Run(@"Print Len($Args)
Print $Args[1]
Print $Env[""MONO_IOMAP""]
out = `sh -c ""exit 4""`
Print $ExitCode
Print $Stdlib
Print VERSION
Abort(3)
Print ""not here""
", args: "x y");
            Assert.Equal(3, code);
            // With args "x y", $Args holds two items and index 1 is "y". The backtick command's
            // status 4 lands in $ExitCode. Abort(3) ends the program with exit code 3, so "not
            // here" never prints. The pattern also expects MONO_IOMAP to read "all" in the
            // program's environment.
            Assert.Matches(@"^2\ny\nall\n4\nTrue\n\d+(\.\d+)*\n$", output);
        }

        [Fact]
        public void DotNetTypesAssembliesAndScriptClassesAreReached()
        {
            // The assembly path is passed in quotes so that one program argument holds it even
            // when it has spaces. The program loads it with Require and builds a System.UriBuilder
            // from it.
            string asm = typeof(UriBuilder).Assembly.Location;
            var (code, output) = Basic.Run(@"sb = System.Text.StringBuilder.New(""ab"")
sb.Append(""cd"")
Print sb.ToString()
Print sb.Length
Print System.Math.Max(3, 7)
Print System.Int32.MaxValue
Print TypeOf(sb)
Print InstanceOf(sb, ""System.Text.StringBuilder"")
Print InstanceOf(1, ""System.String"")
Print CType(""42"", ""System.Int32"") + 1
u = CreateInstance(Require($Args[0]), ""System.UriBuilder"")
Print TypeOf(u)
m = Mutex.New(""job1"")
Print TypeOf(m)
Class Pt
  Dim @x = 0
  Sub New(a)
    @x = a
  End Sub
  Function Twice()
    Return @x * 2
  End Function
End Class
p = Pt.New(4)
Print p.Twice()
Sub Own()
  Dim sb = 0
  sb = System.Text.StringBuilder.New(""own"")
  Print sb.ToString()
End Sub
Own()
", args: "\"" + asm + "\"");
            Assert.Equal(0, code);
            // Inside Own, the local sb declared with Dim takes the new StringBuilder, so "own"
            // prints and the global sb is not the one changed.
            Assert.Equal("abcd\n4\n7\n2147483647\nSystem.Text.StringBuilder\nTrue\nFalse\n43\nSystem.UriBuilder\nnbasic.Mutex\n8\nown\n", output);
        }

        [Theory]
        [InlineData("l = []\nRemoveAt(l, 0)\n", "Index was out of range")]
        [InlineData("l = [1]\nRemoveRange(l, 0, 3)\n", "Offset and length were out of bounds")]
        [InlineData("h = ReadIniFile(\"missing.ini\")\n", "Could not find file")]
        [InlineData("Begin @h\n  k = Mutex.New(\"nbt8\")\n  k.Lock()\n  Sleep(1000)\nEnd\nSleep(300)\nm = Mutex.New(\"nbt8\")\nm.Lock(100)\n", "timed out")]
        [InlineData("Print Diagnosis.DumpLocalStorage(3)\n", "Index was out of range")]
        [InlineData("Print CType(\"x\", \"System.Int32\")\n", "Input string was not in a correct format")]
        [InlineData("x = 1\nSetReadOnly(\"x\", True)\nIf x = 1 Then\n  x = 2\nEnd If\n", "IP008")]
        public void FailingBuiltinStopsTheProgramWith9(string source, string message)
        {
            // "after" is appended to each source, so its absence shows that the failing call stops
            // the program. Exit code 9 and the message show how it stops. In the mutex case, a
            // Begin @h block holds "nbt8" for a second, so the main code's Lock(100) after 300 ms
            // times out.
            var (code, output) = Basic.Run(source + "Print \"after\"\n");
            Assert.Equal(9, code);
            Assert.Contains(message, output);
            Assert.DoesNotContain("after", output);
        }
    }
}
