// Stand-in for a form program ("name.form.exe", the user's own program) that ShowForm starts
// (SystemCore.cs ShowForm, SendToForm, ReceiveFromForm). It connects to the named pipe it is named
// after (the file name up to its first dot, as ShowForm names the pipe), reads one message and
// answers "<name>: <message>", then ends so that ReceiveFromForm's wait for it returns.
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;

class Form
{
    static void Main()
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        name = name.Substring(0, name.IndexOf('.'));
        using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            pipe.Connect();
            byte[] buffer = new byte[1024];
            int read = pipe.Read(buffer, 0, buffer.Length);
            byte[] answer = Encoding.UTF8.GetBytes(name + ": " + Encoding.UTF8.GetString(buffer, 0, read));
            pipe.Write(answer, 0, answer.Length);
            pipe.Flush();
        }
    }
}
