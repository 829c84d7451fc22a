/*
 * Exchanges UTF-8 text over a named pipe as either the server end or the client end, chosen in the
 * constructor, which blocks until the other end is connected. Only the field for the chosen end is
 * set, so a server uses SendToClient and ReceiveFromClient and a client uses the ToServer pair.
 * Each receive is a single read of at most the given byte count.
 */
using System.IO.Pipes;
using System.Text;

namespace nbasic
{
    public class NamedPipe
    {
        private NamedPipeServerStream pipeServer=null;
        private NamedPipeClientStream pipeClient=null;
        private int timeout=System.Threading.Timeout.Infinite;
        
        /// <summary>
        /// The default direction Out lets this end only write, so the other end needs In; the
        /// client's Connect has no timeout and waits until the server exists.
        /// </summary>
        public NamedPipe(string name,PipeDirection direction=PipeDirection.Out,bool client=false)
        {
            if (client)
            {
                // Create Client
                pipeClient = new NamedPipeClientStream(".", name, direction);
                // Connection
                pipeClient.Connect();
            }
            else
            {
                //パイプの作成
                pipeServer = new NamedPipeServerStream(name, direction);
                //パイプの接続待ち
                pipeServer.WaitForConnection();
            }
        }

        public void SendToClient(string msg)
        {
            //文字列をbyte配列変換
            byte[] buffer = Encoding.UTF8.GetBytes(msg);
            //パイプへ書込み
            pipeServer.Write(buffer, 0, buffer.Length);
            pipeServer.Flush();

            //パイプが空になるまで待機
            // Mono's Unix pipes (sockets) have no drain wait and throw PlatformNotSupportedException.
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix)
                pipeServer.WaitForPipeDrain();
        }

        /// <summary>
        /// A message longer than bytes is split across calls; a read of 0 bytes, at the end of the
        /// stream, gives an empty string.
        /// </summary>
        public string ReceiveFromClient(int bytes = 1024)
        {
            //読み込みに使用するbyte配列作成
            byte[] buffer = new byte[bytes];

            int read = pipeServer.Read(buffer, 0, buffer.Length);

            if(read==0)
            {
                return "";
            }

            //byte配列から文字列へ変換
            string msg = Encoding.UTF8.GetString(buffer,0,read);

            return msg;
        }

        public void SendToServer(string msg)
        {
            //文字列をbyte配列変換
            byte[] buffer = Encoding.UTF8.GetBytes(msg);
            //パイプへ書込み
            pipeClient.Write(buffer, 0, buffer.Length);
            pipeClient.Flush();

            //パイプが空になるまで待機
            if (System.Environment.OSVersion.Platform != System.PlatformID.Unix)
                pipeClient.WaitForPipeDrain();
        }

        public string ReceiveFromServer(int bytes=1024)
        {
            //読み込みに使用するbyte配列作成
            byte[] buffer = new byte[bytes];
            // Pipe streams take no ReadTimeout, so the read is waited for here up to SetTimeout's time.
            var reading = pipeClient.ReadAsync(buffer, 0, buffer.Length);
            // WaitAny returns -1 when timeout runs out; the default Infinite waits without limit.
            if (System.Threading.Tasks.Task.WaitAny(new System.Threading.Tasks.Task[] { reading }, timeout) < 0)
                throw new System.TimeoutException();
            int read = reading.GetAwaiter().GetResult();
            //byte配列から文字列へ変換
            string msg = Encoding.UTF8.GetString(buffer,0,read);
            return msg;
        }

        /// <summary>
        /// Closes whichever end this object created.
        /// </summary>
        public void Close()
        {
            if (pipeServer != null)
            {
                pipeServer.Close();
            }

            if (pipeClient != null)
            {
                pipeClient.Close();
            }
        }

        public void SetTimeout(int milisec)
        {
            // Applies to ReceiveFromServer only.
            timeout = milisec;
        }
    }
}
