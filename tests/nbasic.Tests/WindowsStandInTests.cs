using System;
using System.IO;
using System.Linq;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// The Windows-only pieces through their stand-ins in stubs/: archives (zip, unzip, lha), WMI
    /// from /proc, and #!perl / #!VBS blocks, whose perl.exe and cscript.exe are found on PATH.
    /// </summary>
    public class WindowsStandInTests
    {
        [Fact]
        public void ArchivesAreMadeListedAndUnpackedIntoAnotherFolder()
        {
            string dir = Basic.NewFolder();
            File.WriteAllText(Path.Combine(dir, "f1.txt"), "one\n");
            File.WriteAllText(Path.Combine(dir, "f2.txt"), "two\n");
            File.WriteAllText(Path.Combine(dir, "s 3.txt"), "three\n");
            // The script runs inside dir, so bare names resolve there. Inflate takes the zip path
            // relative to the target folder, hence "../a.zip". Unlha32.Inflate puts the folder
            // first, and the script does not create "unlha" or "un lha" itself. The names with
            // spaces check quoting.
            var (code, output) = Basic.Run(@"lst = [""f1.txt"", ""f2.txt""]
files = ToArray(lst)
Print Unzip32.Deflate(files, ""a.zip"")
Print Unzip32.List(""a.zip"", 0)
MkDir(""unzipped"")
Print Unzip32.Inflate(""../a.zip"", ""unzipped"")
Print Unlha32.Deflate(""f*.txt"", ""a.lzh"")
Print Unlha32.List(""a.lzh"", 0)
Print Unlha32.Inflate(""unlha"", ""a.lzh"")
Print Unzip32.Deflate(""missing.txt"", ""b.zip"")
Print ""["" + Unlha32.List(""missing.lzh"", 0) + ""]""
Print Unzip32.Deflate(ToArray([""s 3.txt""]), ""s p.zip"")
Print Unzip32.Inflate(""../s p.zip"", ""unzipped"")
Print Unlha32.Deflate(ToArray([""s 3.txt""]), ""s p.lzh"")
Print Unlha32.Inflate(""un lha"", ""s p.lzh"")
", dir: dir);
            Assert.Equal(0, code);
            // The zip listing ends with a dashed line and a count line that reads "2 files".
            Assert.Matches(@"f1\.txt\n.*f2\.txt\n[-\s]+\d+\s+2 files", output);
            // The lha listing ends with the same shape, but its count line reads "Total".
            Assert.Matches(@"f1\.txt\n.*f2\.txt\n[-\s]+Total\s+2 files", output);
            // These are the last eight prints: lha Inflate gives 0, the missing zip source gives
            // 12, the missing lha list gives an empty string, and the four spaced-name calls give
            // 0.
            Assert.EndsWith("\n0\n12\n[]\n0\n0\n0\n0\n", output);
            Assert.Equal("one\n", File.ReadAllText(Path.Combine(dir, "unzipped/f1.txt")));
            Assert.Equal("two\n", File.ReadAllText(Path.Combine(dir, "unzipped/f2.txt")));
            Assert.Equal("one\n", File.ReadAllText(Path.Combine(dir, "unlha/f1.txt")));
            Assert.Equal("two\n", File.ReadAllText(Path.Combine(dir, "unlha/f2.txt")));
            Assert.Equal("three\n", File.ReadAllText(Path.Combine(dir, "unzipped/s 3.txt")));
            Assert.Equal("three\n", File.ReadAllText(Path.Combine(dir, "un lha/s 3.txt")));
        }

        [Fact]
        public void WmiAnswersFromThisMachine()
        {
            var (code, output) = Basic.Run(@"st = Split(ReadFile(""/proc/self/stat""), "" "")
Print st[0]
p = WMI.QueryProcesses()
Print Join(ToList(p), LF)
os = WMI.QueryOS()
Print os[WMI.OS_Caption]
d = WMI.QueryLogicalDisk()
Print Join(ToList(d), LF)
Print Join(ToList(WMI.QueryNetworkConfiguration()), LF)
Print Len(WMI.QueryPrinter())
");
            Assert.Equal(0, code);
            var lines = output.Split('\n');
            // lines[0] is the first field of /proc/self/stat, the script's own pid. It must appear
            // as field 1 of a seven-field process row.
            Assert.Contains(lines, l => l.Split('\t').Length == 7 && l.Split('\t')[1] == lines[0]);
            // Substring(12) drops the 12-character "PRETTY_NAME=" prefix.
            string osName = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
            Assert.Contains(osName, lines);
            Assert.Contains(lines, l => l.StartsWith("/\t") && l.Split('\t')[7] == new DriveInfo("/").TotalSize.ToString());
            // Field 7 of an eleven-field adapter row is a comma-separated address list.
            Assert.Contains(lines, l => l.Split('\t').Length == 11 && l.Split('\t')[7].Split(',').Contains("127.0.0.1"));
            Assert.EndsWith("\n0\n", output);
        }

        [Fact]
        public void PerlBlockOutputReachesTheProgramAndVbsSaysItIsMissing()
        {
            var r = Basic.Run("out = `#!perl\nprint \"perl says \", 6 * 7, \"\\n\";\n`\nPrint out\nPrint $ExitCode\n" +
                "v = `#!VBS\nWScript.Echo \"hi\"\n`\nPrint $ExitCode\n");
            // Print adds a second newline after perl's own. The cscript.exe message follows the 1
            // in the combined output.
            Assert.Equal((0, "perl says 42\n\n0\n1\ncscript.exe: VBScript is not available here; nbasic.vbs was not run\n"), r);
        }
    }
}
