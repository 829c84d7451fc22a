/*
 * Checks the parts of nbasic that rely on Mono's runtime: clipboard round trips, the registry,
 * named pipes between two concurrent programs, a separate form program, and the Logging class's
 * log file. Each test runs an nbasic program through Basic.Run and checks its exit code and
 * output. The pipe test runs the server and the client programs at the same time, and the form
 * test copies a sample form program into a fresh folder first.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace nbasic.Tests
{
    /// <summary>
    /// Pieces that run under Mono itself: the clipboard (needs an X display; .ci/run starts Xvfb),
    /// Mono's registry, named pipes and forms between processes, and the static Logging class.
    /// </summary>
    public class RuntimeTests
    {
        // PipeDirection lives in System.Core, so a program fetches InOut through reflection.
        const string InOut = "t = System.Type.GetType(\"System.IO.Pipes.PipeDirection, System.Core\")\n" +
            "f = t.GetField(\"InOut\")\ninout = f.GetValue(Nothing)\n";

        [Fact]
        public void ClipboardTextRoundTrips()
        {
            // The program places text on the clipboard and reads it back in the same run.
            var (code, output) = Basic.Run("SendToClipboard(\"round trip\")\nPrint ReceiveFromClipboard()\nEnd\n");
            Assert.Equal(0, code);
            // Mono's Windows Forms may add "Could not set X locale modifiers" on stderr (no LANG).
            Assert.Equal("round trip\n", output.Replace("Could not set X locale modifiers\n", ""));
        }

        [Fact]
        public void RegistryValueIsWrittenAndReadBack()
        {
            // Keys are written under HKEY_CURRENT_USER\Software, and GetValueNames lists the one
            // value, "Name", that was set.
            var (code, output) = Basic.Run(@"RegistryClass.CreateKey(""NbasicTest"")
RegistryClass.SetValue(""HKEY_CURRENT_USER\Software\NbasicTest\Name"", ""hello"")
Print RegistryClass.GetValue(""HKEY_CURRENT_USER\Software\NbasicTest\Name"")
Print Join(ToList(RegistryClass.GetValueNames(""HKEY_CURRENT_USER\Software\NbasicTest"")), "","")
End
");
            Assert.Equal(0, code);
            Assert.Equal("hello\nName\n", output);
        }

        [Fact]
        public async Task PipeMessagesCrossBetweenTwoPrograms()
        {
            // A fresh eight-character name from a GUID keeps concurrent or repeated runs from
            // sharing a pipe or mutex.
            string name = "nbt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The server program runs on a pool thread so that the client can run at the same
            // time. The server is only awaited after the client has finished. Both sides build the
            // pipe with the InOut direction fetched by reflection, and True on the client marks
            // that end.
            var server = Task.Run(() => Basic.Run(InOut + "p = NamedPipe.New(\"" + name + "\", inout, False)\n" +
                "Print \"server got \" + p.ReceiveFromClient(1024)\np.SendToClient(\"pong\")\np.Close()\nEnd\n"));
            // The client sets a 5000 ms timeout on the pipe before sending "ping" and reading the
            // server's reply.
            var client = Basic.Run(InOut + "m = Mutex.New(\"" + name + "\")\nm.Lock(100)\n" +
                "p = NamedPipe.New(\"" + name + "\", inout, True)\np.SetTimeout(5000)\np.SendToServer(\"ping\")\n" +
                "Print \"client got \" + p.ReceiveFromServer(1024)\np.Close()\nm.Unlock()\nEnd\n");
            Assert.Equal((0, "client got pong\n"), client);
            Assert.Equal((0, "server got ping\n"), await server);
        }

        [Fact]
        public void FormStandInAnswersShowForm()
        {
            string dir = Basic.NewFolder(), name = "f" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The form program is copied under a random name ending in .form.exe. The expected
            // reply starts with that name followed by the text sent.
            File.Copy(Path.Combine(Path.GetDirectoryName(Basic.Exe), "../../../../../stubs/Form/bin/Debug/net48/sample.form.exe"),
                Path.Combine(dir, name + ".form.exe"));
            var (code, output) = Basic.Run("ShowForm(\"" + name + ".form.exe\")\nSendToForm(\"hello\", True)\nPrint ReceiveFromForm(False)\nEnd\n", dir: dir);
            Assert.Equal(0, code);
            Assert.Equal(name + ": hello\n", output);
        }

        [Fact]
        public void ShowFormOfAMissingProgramExits9()
        {
            Assert.Equal(9, Basic.Run("ShowForm(\"missing.form.exe\")\nEnd\n").code);
        }

        [Fact]
        public void LoggingWritesItsLogFile()
        {
            string dir = Basic.NewFolder();
            var (code, output) = Basic.Run("Logging.Initialize(\"run\", \".\")\nLogging.Write(1, \"started\")\nLogging.Error(2, \"failed\")\nEnd\n", dir: dir);
            Assert.Equal(0, code);
            // Each log line holds the name given to Initialize, the level, the code, the message
            // and further text, separated by tabs, written to nbasic.log in the program's folder.
            Assert.Matches("^run\tInformation\t1\tstarted\t.+\nrun\tError\t2\tfailed\t", File.ReadAllText(Path.Combine(dir, "nbasic.log")));
        }
    }
}
