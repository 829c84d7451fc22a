/*
 * Runs nbasic programs that use classes, modules, enums, imports, Using, Try/Catch, events, Begin
 * blocks, shell commands and inline IL, and checks their output. The Run helper passes option text
 * as well and requires exit code 0. The Begin-block test runs the same source twice: once fully,
 * checking only that the lines are present because the blocks run concurrently, and once with
 * -begin=main. The last theory checks that unknown members and an unclosed class give exit code 9.
 */
using Xunit;

namespace nbasic.Tests
{
    public class StructureTests
    {
        static string Run(string source, string options = "")
        {
            var (code, output) = Basic.Run(source, options);
            Assert.True(code == 0, output);
            return output;
        }

        [Fact]
        public void ClassesKeepObjectsApartAndInherit()
        {
            // a is hit twice and b once, so b.Hit() prints 1, a.Label() is "a:4" and b.Label() is
            // "b:2". Shared total counts both constructions. Renaming a leaves b alone. Describe,
            // defined in Animal, calls Dog's own Sound for rex.
            Assert.Equal("1\na:4\nb:2\n2\ncounter\nz\nb\nrex says woof\ncat says ...\n", Run(@"
Class Counter
  Dim name = """"
  Dim hits = 0
  Shared total = 0
  Const KIND = ""counter""
  Sub New(n)
    Self.name = n
    total += 1
  End Sub
  Function Hit()
    Self.hits += 1
    Return Self.hits
  End Function
  Function Label()
    Return Self.name + "":"" + Self.Twice()
  End Function
  Function Twice()
    Return Self.hits * 2
  End Function
End Class
Class Animal
  Dim name = ""?""
  Sub New(n)
    Self.name = n
  End Sub
  Function Describe()
    Return Self.name + "" says "" + Self.Sound()
  End Function
  Function Sound()
    Return ""...""
  End Function
End Class
Class Dog(Animal)
  Sub New(n)
    Self.name = n
  End Sub
  Function Sound()
    Return ""woof""
  End Function
End Class
a = Counter.New(""a"")
b = Counter.New(""b"")
a.Hit()
a.Hit()
Print b.Hit()
Print a.Label()
Print b.Label()
Print Counter.total
Print Counter.KIND
a.name = ""z""
Print a.name
Print b.name
d = Dog.New(""rex"")
Print d.Describe()
c = Animal.New(""cat"")
Print c.Describe()
"));
        }

        [Fact]
        public void MethodBodiesReachSelfSharedNamesAndLocalsAtAnyDepth()
        {
            // Bump(3) raises x from 1 to 4 and total to 3, and Show prints 4 because x > 3. Twice
            // is 8, and Next1(1) gives 2 from a method-local c.
            Assert.Equal("4\n8\n3\n2\n", Run(@"
Class Counter
  Dim x = 0
  Shared total = 0
  Sub New(v)
    Self.x = v
  End Sub
  Sub Bump(n)
    For i = 1 To n
      Self.x += 1
      total += 1
    Next
    If Self.x > 3 Then
      Self.Show()
    End If
  End Sub
  Sub Show()
    Print Self.x
  End Sub
  Function Twice()
    Dim b = 0
    b = Self.x * 2
    Return b
  End Function
  Function Next1(a)
    c = a + 1
    Return c
  End Function
End Class
k = Counter.New(1)
k.Bump(3)
Print k.Twice()
Print Counter.total
Print k.Next1(1)
"));
        }

        [Fact]
        public void ModulesEnumsImportsAndUsing()
        {
            // FACTOR 3 triples 5 into 15. Blue follows Green = 5, so it is 6. After Imports
            // System.IO.Path, its methods are called without a prefix. c is 6, so the Raise ... If
            // inside Using is skipped and the file is written.
            Assert.Equal("15\nshow it\n6\nblue\n.txt\na\nhello file\n", Run(@"
Module MathUtil
  Const FACTOR = 3
  Function Triple(x)
    Return x * MathUtil.FACTOR
  End Function
  Sub Show(x)
    Print ""show "" + x
  End Sub
End Module
Print MathUtil.Triple(5)
MathUtil.Show(""it"")
Enum Color
  Red
  Green = 5
  Blue
End Enum
c = Color.Blue
Print c
Select c
  Case Color.Red
    Print ""red""
  Case Color.Blue
    Print ""blue""
End Select
Imports System.IO
Imports System.IO.Path
Print GetExtension(""a.txt"")
p = GetFileNameWithoutExtension(""a.txt"")
Print p
Include ""other.bas""
Using f = Open(""u.txt"", ""w"")
  Raise ""not raised"" If c > 9
  WriteLine(f, ""hello file"")
End Using
Print Trim(ReadFile(""u.txt""))
"));
        }

        [Fact]
        public void ErrorsAreCaughtHereAndInCallers()
        {
            // $e.code carries a raised number and $e.Message a raised text. Returning from inside
            // Early's Try runs no Catch. A Raise in Fail is caught by its caller's Try. Finally
            // runs without a Catch. Inside the loop, each iteration's Raise is caught and the loop
            // goes on to "after 1" and "after 2".
            Assert.Equal("caught 5\nfinally\noops\ncaller caught bad arg\ninner\nouter\nalways\nr\nafter 1\nr\nafter 2\n", Run(@"
Try
  Raise 5
  Print ""not here""
Catch
  Print ""caught "" + $e.code
Finally
  Print ""finally""
End Try
Try
  Raise ""oops""
Catch
  Print $e.Message
End Try
Sub Fail(x)
  Raise ""bad arg""
End Sub
Sub Early()
  Try
    Return
  Catch
    Print ""stale""
  End Try
End Sub
Try
  Early()
  Fail(""arg"")
Catch
  Print ""caller caught "" + $e.Message
End Try
Try
  Try
    Raise ""inner""
  Catch
    Print $e.Message
  End Try
  Raise ""outer""
Catch
  Print $e.Message
End Try
Try
  x = 1
Finally
  Print ""always""
End Try
For i = 1 To 2
  Try
    Exit For If i > 5
    Raise ""r""
  Catch
    Print $e.Message
  End Try
  Print ""after "" + i
Next
"));
        }

        [Fact]
        public void EventsAndBeginBlocks()
        {
            // The posted event runs only at DoEvents, after "posted", and DoEvents prints 1. Event
            // h(7) calls the routine at once. The Synchronized block runs nine times, so n is 9.
            Assert.Equal("posted\ntick 5\n1\nevent got 7\n9\n", Run(@"
OnTick = Sub(x)
  Print ""tick "" + x
End Sub
a = [5]
PostEvent(""OnTick"", ToArray(a))
Print ""posted""
Print DoEvents()
h = Sub(v)
  Print ""event got "" + v
End Sub
Event h(7)
n = 0
For i = 1 To 9
  Synchronized
    n += 1
  End Synchronized
Next
Print n
"));
            string blocks = @"
Begin @first
  For i = 1 To 2
    Synchronized
      Print ""first "" + i
    End Synchronized
    Sleep(50)
  Next
End
Begin @second
  Synchronized
    Print ""second""
  End Synchronized
End
Begin main
  Print ""main""
End
Sleep(600)
Print ""done""
";
            string all = Run(blocks);
            Assert.Contains("first 1\n", all);
            Assert.Contains("first 2\n", all);
            Assert.Contains("second\n", all);
            Assert.EndsWith("done\n", all);
            // With -begin=main only the main block and the code after the blocks run, so neither
            // first nor second prints.
            Assert.Equal("main\ndone\n", Run(blocks, "-begin=main"));
        }

        [Fact]
        public void ShellCommandsAndILBlocks()
        {
            // $ExitCode holds the last command's status: 0, then 3. The IL block prints 42, jumps
            // past LDC 99 to label 10 and prints 7. It copies z, which is Nothing, into w, so
            // IsNull("w") is True. Nothing after THROW prints, yet the exit code stays 0.
            Assert.Equal("hi\n0\n3\none\ntwo\n42\n7\nTrue\n", Run(@"
x = `echo hi`
Print Trim(x)
Print $ExitCode
y = `sh -c ""exit 3""`
Print $ExitCode
`echo one > two.txt
echo two >> two.txt`
Sleep(1000)
Print Trim(ReadFile(""two.txt""))
z = Nothing
`#!IL
  LDC 40
  LDC 2
  ADD
  CALL System.Console WriteLine
  BR 10
  LDC 99
  CALL System.Console WriteLine
10 LDC 7
  CALL System.Console WriteLine
  LDS z
  STS w
`
Print IsNull(""w"")
`#!IL
  THROW
`
Print ""not here""
"));
        }

        [Fact]
        public void NestedRunsEndAtTheirOwnLevelAndCommandsTakeVariables()
        {
            // The timer routine prints 5 while W sleeps, before 100 - (10 - 1) = 91 is printed. In
            // a command, a semicolon right after $n ends the name and is dropped, so "pre $n;
            // post" gives "pre abc post" and "$n;$n;-x" gives "abcabc-x".
            Assert.Equal("3\n5\n91\nafter loop\npre abc post\nabcabc-x\nabc\nstarted\n", Run(@"
Sub Show(s)
  Print Len(s)
End Sub
Invoke(AddressOf(""Show""), True, [""abc""])
f = Sub()
  Print CStr(5)
End Sub
Function W()
  Sleep(500)
  Return 1
End Function
t = SetTimeout(f, 100000, 50)
Print 100 - (10 - W())
Begin @a
  For i = 1 To 2
  Next
  Print ""after loop""
End
Sleep(500)
n = ""abc""
Print Trim(`echo pre $n; post`)
Print Trim(`echo $n;$n;-x`)
l = [1]
AddItem(l, `echo $n;`)
Print Trim(l[1])
`echo started > one.txt`
Sleep(500)
Print Trim(ReadFile(""one.txt""))
"));
        }

        [Theory]
        [InlineData("Class P\n  Dim x = 1\n  Sub New()\n  End Sub\nEnd Class\np = P.New()\nPrint p.y\n", "IP015")]
        [InlineData("Class P\n  Dim x = 1\n", "Line=1 \"Parser\" ST023")]
        [InlineData("Class P\n  Sub New()\n  End Sub\nEnd Class\np = P.New()\nSynchronized\n  p.Z()\nEnd Synchronized\n", "IP015")]
        public void MisspeltMembersAndUnclosedClassesFail(string source, string message)
        {
            // IP015 comes from an unknown field or method at run time, and ST023 comes from a
            // class with no End Class.
            var (code, output) = Basic.Run(source);
            Assert.Equal(9, code);
            Assert.Contains(message, output);
        }
    }
}
