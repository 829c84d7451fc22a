/*
 * Keeps two logging paths. LogClass writes warning and error events from the compiler stages to a
 * text file through a TraceSource. It also keeps each reported entry as a formatted string in
 * messageList, and turns message codes into texts loaded from resources into the messages
 * dictionary. The file, the list and the dictionary exist only when the constructor runs with
 * logging enabled. The static Logging class instead holds one shared Visual Basic Log, created on
 * first use in the current directory, and writes and flushes each event under a lock.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace nbasic
{
    /// <summary>
    /// Log Class
    /// </summary>
    [System.Serializable]
    public class LogClass
    {
        /// <summary>
        /// Log level including source
        /// </summary>
        private SourceLevels levels = SourceLevels.Warning;

        /// <summary>
        /// Created by init with the Warning level, so Warning, Error and Critical events reach the
        /// file while Information and Verbose ones are dropped; it stays null when NoLog is set.
        /// </summary>
        TraceSource logger;

        /// <summary>
        /// Error count
        /// </summary>
        public int ErrorCount
        {
            // Raised by both error and warn, so it counts warnings as well as errors; only the
            // constructor sets it to zero.
            get;
            set;
        }

        /// <summary>
        /// List of Message
        /// </summary>
        public List<string> messageList;

        /// <summary>
        /// Dicionarry of Messages
        /// </summary>
        public Dictionary<string,string> messages;

        /// <summary>
        /// Log Flag
        /// </summary>
        public bool NoLog
        {
            // Setting this to false after constructing with nolog true leaves logger, messageList
            // and messages null for the methods that then use them.
            get;
            set;
        }

        /// <summary>
        /// Constructor of Log
        /// </summary>
        /// <param name="filename">Log filename</param>
        public LogClass(string filename=null,bool nolog = false)
        {
            // With nolog set the constructor returns here, so logger, messages and messageList
            // stay null; every other member checks NoLog before touching them except getMessage.
            NoLog = nolog;
            if (NoLog)
            {
                return;
            }
            // A null filename falls back to nbasic.log in the current directory; init deletes any
            // existing file of that name before opening it.
            if (filename == null)
            {
                filename = "nbasic.log";
            }
            // init must run before the TraceInformation call below, which uses the TraceSource it
            // creates.
            init("nbasic", filename);
            ErrorCount = 0;
            messages = new Dictionary<string, string>();
            // The TraceSource is built with SourceLevels.Warning, so this Information event is
            // filtered out and never reaches the file.
            logger.TraceInformation("** nbasic started on " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " **");
            messageList = new List<string>();

            // Dictionary.Add throws on a repeated key, so each code may be added only once; codes
            // not added here are answered by getMessage with its fallback text.
            messages.Add("W001", Properties.Resources.W001);
            messages.Add("W002", Properties.Resources.W002);
            messages.Add("W003", Properties.Resources.W003);

            messages.Add("E001", Properties.Resources.E001);
            messages.Add("E002", Properties.Resources.E002);
            messages.Add("E003", Properties.Resources.E003);
            messages.Add("E004", Properties.Resources.E004);
            messages.Add("E008", Properties.Resources.E008);
            messages.Add("E009", Properties.Resources.E009);
            messages.Add("E010", Properties.Resources.E010);
            messages.Add("E011", Properties.Resources.E011);
            messages.Add("E012", Properties.Resources.E012);
            messages.Add("E013", Properties.Resources.E013);
            messages.Add("E014", Properties.Resources.E014);
            messages.Add("E015", Properties.Resources.E015);
            messages.Add("E016", Properties.Resources.E016);

            messages.Add("ST001", Properties.Resources.ST001);
            messages.Add("ST002", Properties.Resources.ST002);
            messages.Add("ST003", Properties.Resources.ST003);
            messages.Add("ST004", Properties.Resources.ST004);
            messages.Add("ST005", Properties.Resources.ST005);
            messages.Add("ST006", Properties.Resources.ST006);
            messages.Add("ST007", Properties.Resources.ST007);
            messages.Add("ST008", Properties.Resources.ST008);
            messages.Add("ST009", Properties.Resources.ST009);
            messages.Add("ST010", Properties.Resources.ST010);
            messages.Add("ST011", Properties.Resources.ST011);
            messages.Add("ST012", Properties.Resources.ST012);
            messages.Add("ST013", Properties.Resources.ST013);
            messages.Add("ST014", Properties.Resources.ST014);
            messages.Add("ST015", Properties.Resources.ST015);
            messages.Add("ST016", Properties.Resources.ST016);
            messages.Add("ST017", Properties.Resources.ST017);
            messages.Add("ST018", Properties.Resources.ST018);
            messages.Add("ST019", Properties.Resources.ST019);
            messages.Add("ST020", Properties.Resources.ST020);
            messages.Add("ST021", Properties.Resources.ST021);
            messages.Add("ST022", Properties.Resources.ST022);
            messages.Add("ST023", Properties.Resources.ST023);
            messages.Add("ST024", Properties.Resources.ST024);
            messages.Add("ST025", Properties.Resources.ST025);
            messages.Add("ST026", Properties.Resources.ST026);
            messages.Add("ST027", Properties.Resources.ST027);
            messages.Add("ST028", Properties.Resources.ST028);
            messages.Add("ST029", Properties.Resources.ST029);
            messages.Add("ST030", Properties.Resources.ST030);
            messages.Add("ST031", Properties.Resources.ST031);
            messages.Add("ST032", Properties.Resources.ST032);
            messages.Add("ST033", Properties.Resources.ST033);
            messages.Add("ST034", Properties.Resources.ST034);
            messages.Add("ST035", Properties.Resources.ST035);
            messages.Add("ST036", Properties.Resources.ST036);
            messages.Add("ST037", Properties.Resources.ST037);
            messages.Add("ST038", Properties.Resources.ST038);
            messages.Add("ST039", Properties.Resources.ST039);
            messages.Add("ST040", Properties.Resources.ST040);

            messages.Add("EX001", Properties.Resources.EX001);
            messages.Add("EX002", Properties.Resources.EX002);
            messages.Add("EX003", Properties.Resources.EX003);

            messages.Add("PA001", Properties.Resources.PA001);

            messages.Add("IL001", Properties.Resources.IL001);
            messages.Add("IL002", Properties.Resources.IL002);
            messages.Add("IL003", Properties.Resources.IL003);
            messages.Add("IL004", Properties.Resources.IL004);
            messages.Add("IL005", Properties.Resources.IL005);
            messages.Add("IL006", Properties.Resources.IL006);

            messages.Add("IP001", Properties.Resources.IP001);
            messages.Add("IP002", Properties.Resources.IP002);
            messages.Add("IP003", Properties.Resources.IP003);
            messages.Add("IP004", Properties.Resources.IP004);
            messages.Add("IP005", Properties.Resources.IP005);
            messages.Add("IP006", Properties.Resources.IP006);
            messages.Add("IP007", Properties.Resources.IP007);
            messages.Add("IP008", Properties.Resources.IP008);
            messages.Add("IP009", Properties.Resources.IP009);
            messages.Add("IP010", Properties.Resources.IP010);
            messages.Add("IP011", Properties.Resources.IP011);
            messages.Add("IP012", Properties.Resources.IP012);
            messages.Add("IP013", Properties.Resources.IP013);
            messages.Add("IP014", Properties.Resources.IP014);
            messages.Add("IP015", Properties.Resources.IP015);
            messages.Add("IP016", Properties.Resources.IP016);
            messages.Add("IP017", Properties.Resources.IP017);
            messages.Add("IP018", Properties.Resources.IP018);
            messages.Add("IP019", Properties.Resources.IP019);
            messages.Add("IP020", Properties.Resources.IP020);
            messages.Add("IP021", Properties.Resources.IP021);
            messages.Add("IP022", Properties.Resources.IP022);
            messages.Add("IP023", Properties.Resources.IP023);
            messages.Add("IP024", Properties.Resources.IP024);
            messages.Add("IP025", Properties.Resources.IP025);
            messages.Add("IP999", Properties.Resources.IP999);
        }

        /// <summary>
        ///  Log for error
        /// </summary>
        /// <param name="lineNo"></param>
        /// <param name="stage"></param>
        /// <param name="code"></param>
        /// <param name="message"></param>
        public void error(int lineNo, string stage, string code, string message = "")
        {
            if (NoLog)
            {
                return;
            }
            // With an empty code the trace line holds only the stage and the message; otherwise
            // the resolved text for the code is put between the code and the extra message.
            if (code == "")
            {
                logger.TraceEvent(TraceEventType.Error, lineNo, string.Format("{0} : {1} {2}", stage, code, message));
            }
            else
            {
                logger.TraceEvent(TraceEventType.Error, lineNo, string.Format("{0} : {1} {2} {3}", stage, code, getMessage(code), message));
            }
            // Every call counts, whatever the code.
            ErrorCount++;
            string str;
            // message must not be null, as its Length is read here. Example: error(12, "Parser",
            // "PA001") adds Error: Line=12 "Parser" PA001 "<text of PA001>" to messageList.
            if (message.Length == 0)
            {
                 str = string.Format("Error: Line={0} \"{1}\" {2} \"{3}\"", lineNo, stage, code, getMessage(code));
            }
            else
            {
                str = string.Format("Error: Line={0} \"{1}\" {2} \"{3}\" \"{4}\"", lineNo, stage, code, getMessage(code),message);
            }
            messageList.Add(str);
        }

        /// <summary>
        /// Log for warning
        /// </summary>
        /// <param name="lineNo">Line number</param>
        /// <param name="code">Message Code</param>
        /// <param name="message">Message</param>
        public void warn(int lineNo, string stage,string code, string message="")
        {
            if (NoLog)
            {
                return;
            }
            // For warnings the trace line leaves out the code itself and shows only its message
            // text.
            if (code == "")
            {
                logger.TraceEvent(TraceEventType.Warning, lineNo, string.Format("{0} : {1}", stage, message));
            }
            else
            {
               logger.TraceEvent(TraceEventType.Warning, lineNo, string.Format("{0} : {1} {2}", stage, getMessage(code), message));
            }
            // Warnings raise ErrorCount and are stored with the same Error: prefix as errors, so
            // getErrorMessages returns them as well.
            ErrorCount++;
            string str;
            if (message.Length == 0)
            {
                str = string.Format("Error: Line={0} \"{1}\" {2} \"{3}\"", lineNo, stage, code, getMessage(code));
            }
            else
            {
                str = string.Format("Error: Line={0} \"{1}\" {2} \"{3}\" \"{4}\"", lineNo, stage, code, getMessage(code), message);
            }
            messageList.Add(str);
        }

        /// <summary>
        ///  Log for information
        /// </summary>
        /// <param name="lineNo"></param>
        /// <param name="stage"></param>
        /// <param name="message"></param>
        public void info(int lineNo,string stage,string message)
        {
            if (NoLog)
            {
                return;
            }
            // This Information event falls below the TraceSource's Warning level and is not
            // written to the file; only the messageList entry, prefixed Information:, keeps it.
            logger.TraceEvent(TraceEventType.Information, lineNo, stage + ": " + message);
            messageList.Add(string.Format("Information: Line={0} Stage={1} {2}", lineNo, stage, message));
        }

        /// <summary>
        /// Log file initializer
        /// </summary>
        /// <param name="name">Log name</param>
        /// <param name="filename">Log filename</param>
        /// <param name="clear"></param>
        private void init(string name,string filename,bool clear=true)
        {
            if (NoLog)
            {
                return;
            }
            // Create TraceSource object
            logger = new TraceSource(name,levels);
            // Clear logfile
            if(clear && File.Exists(filename))
            {
                // With clear left at its default of true, each run starts a fresh file instead of
                // appending to the previous run's log.
                File.Delete(filename);
            }
            // Create TextWriterTraceListener
            TraceListener listener = new TextWriterTraceListener(filename);
            // Add TextWriterTraceListener object to the listener
            logger.Listeners.Add(listener);
        }

        /// <summary>
        ///  Flush log buffer
        /// </summary>
        public void flush()
        {
            if (NoLog)
            {
                return;
            }
            // Listener output is buffered; this pushes it to the file without closing it, so later
            // events can still be added.
            logger.Flush();
        }

        /// <summary>
        /// Close Log
        /// </summary>
        public void close()
        {
            if (NoLog)
            {
                return;
            }
            // Closes the TraceSource's listeners, which flushes their output and releases the
            // file.
            logger.Close();
        }

        /// <summary>
        /// Get Message from Resource
        /// </summary>
        /// <param name="code">Message Code</param>
        /// <returns>Message</returns>
        public string getMessage(string code)
        {
            // Works whatever NoLog is: an empty code gives an empty string, and a code not in the
            // dictionary gives the fallback text, e.g. getMessage("X999") returns "The message
            // does not exists.".
            if (code == "")
            {
                return "";
            }
            string msg= "The message does not exists.";
            // messages is null when the constructor returned early for NoLog; an empty dictionary
            // then makes every non-empty code fall back.
            if (messages == null)
            {
                messages = new Dictionary<string, string>();
            }
            if (messages.ContainsKey(code))
            {
                return messages[code];
            }
            return msg;
        }

        /// <summary>
        ///  Get error messages
        /// </summary>
        /// <returns></returns>
        public string getErrorMessages()
        {
            if (NoLog)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            foreach (string item in messageList)
            {
                // Keeps only entries that begin with Error, which error and warn produce, and
                // leaves out the Information entries from info; each kept entry ends with a
                // newline.
                if (item.IndexOf("Error")==0)
            {
                builder.Append(item);
                    builder.Append("\n");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (NoLog)
            {
                return "";
            }
            // Lists every entry in the order it was added, one per line.
            StringBuilder builder = new StringBuilder();
            foreach (string item in messageList)
            {
                builder.Append(item);
                builder.Append("\n");
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Logging
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Shared by Write and Error; it is null until Initialize runs, whether called directly or
        /// on the first Write or Error.
        /// </summary>
        public static Microsoft.VisualBasic.Logging.Log log;

        public static void Initialize(string name, string logdir)
        {
            // A null or empty name uses the Log's default constructor; any other name goes to the
            // named constructor.
            if (name == null || name == "")
            {
                log = new Microsoft.VisualBasic.Logging.Log();
            }
            else
            {
                log = new Microsoft.VisualBasic.Logging.Log(name);
            }
            // Custom location is required for CustomLocation to take effect; logdir names the
            // directory the log file goes to. It is made absolute, as Mono's free-space check
            // takes a drive from it and a relative one such as "." has none.
            log.DefaultFileLogWriter.Location = Microsoft.VisualBasic.Logging.LogFileLocation.Custom;
            log.DefaultFileLogWriter.CustomLocation = Path.GetFullPath(logdir);
            // Makes the second listener of the TraceSource add the date and time to each entry;
            // the index needs at least two listeners to be attached.
            log.TraceSource.Listeners[1].TraceOutputOptions = TraceOptions.DateTime;
        }

        public static void Write(int id, string message)
        {
            // A first Write with no prior Initialize logs under the default name into the current
            // directory, which Initialize turns into a full path.
            if (log == null)
            {
                Initialize("", ".");
            }
           // The lock keeps one thread's event and its flush together; flushing on every call puts
           // the entry in the file at once.
           lock (log)
           {
                log.TraceSource.TraceEvent(TraceEventType.Information, id, message);
                log.TraceSource.Flush();
           }
        }

        /// <summary>
        /// Same steps as Write, but the event is traced at Error level.
        /// </summary>
        public static void Error(int id, string message)
        {
            if (log == null)
            {
                Initialize("",".");
            }
            lock (log)
            {
                log.TraceSource.TraceEvent(TraceEventType.Error, id, message);
                log.TraceSource.Flush();
            }
        }
    }
}
