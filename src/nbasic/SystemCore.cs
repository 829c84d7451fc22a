/*
 * Supplies the built-in names a script interpreter sees: the constructor fills Items with
 * predefined values and routine entries, each routine naming a .NET type and member plus its
 * parameter names and types, many of them static methods of this class. getItem and Contains find
 * entries by exact name; the helpers work on plain .NET values such as strings, List<object>,
 * object[], Dictionary<object, object>, DateTime, streams and Regex. Static fields carry shared
 * state: rnd feeds Random, exec serves SetTimeout, SaveData and LoadData, initStock fills
 * execStock, and ShowForm sets pipe and child, so it must precede SendToForm and ReceiveFromForm.
 * Each constructor call resets rnd, exec and execStock.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Clipboard = System.Windows.Forms.Clipboard;

namespace nbasic
{
    //-----------------------------------------------
    //	System items(variables&functions)
    //-----------------------------------------------
    public class SystemCore : IEnumerable
    {
        /// <summary>
        /// File name handed to ReadConnString by the constructor; being relative, it is resolved
        /// against the current directory at construction time, and its joined, trimmed text becomes
        /// the starting value of $ConnectionString, or an empty string when the file is absent.
        /// </summary>
        public const string CONN_STRING = "ConnString.ini";
        public const int TIMEOUT_FORM = 30000; // 30 seconds
        /// <summary>
        /// Kept in registration order; getItem and Contains scan it front to back and compare names
        /// exactly and case-sensitively, so if a name were registered twice the first entry would
        /// win.
        /// </summary>
        public List<SystemItem> Items;
        /// <summary>
        /// Stored from the constructor argument; Eval is static and cannot reach it, so it builds a
        /// LogClass of its own.
        /// </summary>
        public LogClass logger;
        /// <summary>
        /// Shared by all instances and replaced by every constructor call; Random reads it, so
        /// calling Random before any SystemCore has been built throws NullReferenceException.
        /// </summary>
        public static Random rnd;
        /// <summary>
        /// The interpreter that SetTimeout callbacks, SaveData and LoadData call into. The
        /// constructor sets it to null, so it has to be assigned elsewhere before those routines
        /// run; until then SaveData and LoadData catch the resulting exception and return false.
        /// </summary>
        public static Interpreter exec;
        /// <summary>
        /// exec1 to exec7 are created together by initStock over the same code, stack size and
        /// logger, and are also pushed onto execStock.
        /// </summary>
        public static Interpreter exec1;
        public static Interpreter exec2;
        public static Interpreter exec3;
        public static Interpreter exec4;
        public static Interpreter exec5;
        public static Interpreter exec6;
        public static Interpreter exec7;
        /// <summary>
        /// Recreated empty by the constructor; initStock pushes exec1 first and exec7 last, so the
        /// first Pop hands out exec7.
        /// </summary>
        public static Stack<Interpreter> execStock;
        /// <summary>
        /// Set by ShowForm and used by SendToForm and ReceiveFromForm; only one form connection is
        /// held, and a second ShowForm replaces both pipe and child.
        /// </summary>
        public static NamedPipe pipe;
        public static Process child;

        /// <summary>
        /// Builds the item table in a fixed order, values first and then routine entries in roughly
        /// alphabetical order. Apart from Items it also resets the static rnd, exec and execStock,
        /// so creating a second SystemCore discards the interpreter stock built for the first one.
        /// </summary>
        public SystemCore(LogClass log)
        {
            logger = log;
            rnd = new Random();
            exec = null;
            execStock = new Stack<Interpreter>();
            Items = new List<SystemItem>();
            // Reassigned to a fresh dictionary before every routine registration, so no two
            // entries share one parameter dictionary; keys are the parameter names scripts see and
            // values are the expected .NET types.
            Dictionary<string, object> paramList;
            // Version data read from the file of the running assembly; only its ProductVersion is
            // used, as the VERSION constant.
            System.Diagnostics.FileVersionInfo ver =
				System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // Registered as VAR, as are $ExitCode, $Stdlib and $Queue; the other $ entries are
            // registered as CONST.
            Add("$ConnectionString", SystemItem.SystemItemType.VAR, ReadConnString(CONN_STRING));
            // A snapshot taken here: ChDir later changes the process directory, which Cwd reads
            // afresh through Directory.GetCurrentDirectory, while this constant keeps the
            // directory current at construction.
            Add("$CWD", SystemItem.SystemItemType.CONST, Environment.CurrentDirectory);
            // Holds only the arguments that follow the script file name, as computed by
            // getArguments.
            Add("$Args", SystemItem.SystemItemType.CONST, getArguments());
            // A dictionary of the environment variables present at construction; variables set
            // later are not reflected in it.
            Add("$Env", SystemItem.SystemItemType.CONST, Environment.GetEnvironmentVariables());
            Add("$ExitCode", SystemItem.SystemItemType.VAR, 0);
            // The console writers and reader current at construction; they are TextWriter and
            // TextReader values, which the TextWriter and TextReader overloads of Write, WriteLine
            // and ReadLine below accept.
            Add("$Stdout", SystemItem.SystemItemType.CONST, Console.Out);
            Add("$Stdin", SystemItem.SystemItemType.CONST, Console.In);
            Add("$Stderr", SystemItem.SystemItemType.CONST, Console.Error);
            Add("$Stdlib", SystemItem.SystemItemType.VAR, true);
            // One queue of QueueItem objects, created with the table and shared by everything that
            // reads $Queue.
            Add("$Queue", SystemItem.SystemItemType.VAR, new Queue<QueueItem>());
            Add("PI", SystemItem.SystemItemType.CONST, Math.PI);
            Add("E", SystemItem.SystemItemType.CONST, Math.E);
            Add("CR", SystemItem.SystemItemType.CONST, "\r");
            Add("DQUOTE", SystemItem.SystemItemType.CONST, "\"");
            Add("SQUOTE", SystemItem.SystemItemType.CONST, "'");
            Add("IDOK", SystemItem.SystemItemType.CONST, 1);
            Add("IDCANCEL", SystemItem.SystemItemType.CONST, 2);
            Add("IDYES", SystemItem.SystemItemType.CONST, 6);
            Add("IDNO", SystemItem.SystemItemType.CONST, 7);
            Add("LF", SystemItem.SystemItemType.CONST, "\n");
            Add("CRLF", SystemItem.SystemItemType.CONST, "\r\n");
            Add("TAB", SystemItem.SystemItemType.CONST, "\t");
            Add("VERSION", SystemItem.SystemItemType.CONST, ver.ProductVersion);
            // The sixteen colour numbers 0 to 15 match the cases of IntToConsoleColor one for one,
            // so these constants can be passed straight to TextColor; for example COLOR_YELLOW,
            // 14, selects ConsoleColor.Yellow.
            Add("COLOR_BLACK", SystemItem.SystemItemType.CONST, 0);
            Add("COLOR_DARKBLUE", SystemItem.SystemItemType.CONST, 1);
            Add("COLOR_DARKGREEN", SystemItem.SystemItemType.CONST, 2);
            Add("COLOR_DARKCYAN", SystemItem.SystemItemType.CONST, 3);
            Add("COLOR_DARKRED", SystemItem.SystemItemType.CONST, 4);
            Add("COLOR_DARKMAGENTA", SystemItem.SystemItemType.CONST, 5);
            Add("COLOR_DARKYELLOW", SystemItem.SystemItemType.CONST, 6);
            Add("COLOR_GRAY", SystemItem.SystemItemType.CONST, 7);
            Add("COLOR_DARKGRAY", SystemItem.SystemItemType.CONST, 8);
            Add("COLOR_BLUE", SystemItem.SystemItemType.CONST, 9);
            Add("COLOR_GREEN", SystemItem.SystemItemType.CONST, 10);
            Add("COLOR_CYAN", SystemItem.SystemItemType.CONST, 11);
            Add("COLOR_RED", SystemItem.SystemItemType.CONST, 12);
            Add("COLOR_MAGENTA", SystemItem.SystemItemType.CONST, 13);
            Add("COLOR_YELLOW", SystemItem.SystemItemType.CONST, 14);
            Add("COLOR_WHITE", SystemItem.SystemItemType.CONST, 15);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(int));
            // Each routine entry gives a type and member as a two-string target, the item type SUB
            // or FUNCTION, and its parameters; targets include framework members such as
            // Environment.Exit here, which ends the process with the given exit code, as well as
            // static methods further down this class.
            Add("Abort", SystemItem.SystemItemType.SUB, -1, new string[] { "System.Environment", "Exit" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Abs", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Abs" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("array", typeof(List<object>));
            paramList.Add("item", typeof(object));
            Add("AddItem", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "AddItem" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("quote", typeof(string));
            paramList.Add("convert", typeof(bool));
            Add("AddQuote", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "AddQuote" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("target", typeof(List<object>));
            paramList.Add("arr", typeof(object));
            Add("AddRange", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "AddRange" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("func", typeof(string));
            // Entries targeting nbasic.Interpreter or nbasic.Win32API name members outside this
            // class; Alert and Confirm point at Win32API directly rather than at the wrappers of
            // the same names defined below.
            Add("AddressOf", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "AddressOf" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("message", typeof(string));
            Add("Alert", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Win32API", "Alert" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("date", typeof(DateTime));
            paramList.Add("offset_day", typeof(int));
            paramList.Add("offset_hour", typeof(int));
            paramList.Add("offset_minute", typeof(int));
            Add("After", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "After" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            paramList.Add("str", typeof(string));
            Add("AppendFile", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "AppendFile" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            // Asc pairs the Convert.ToInt32 target with the TO_CHAR convert setting, while Chr,
            // CBool, CByte, CDbl, CInt and CLong leave both target strings empty and carry only a
            // convert setting.
            Add("Asc", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Convert", "ToInt32" }, paramList, SystemItem.SystemItemConvert.TO_CHAR);
            paramList = new Dictionary<string, object>();
            Add("AsyncEvent", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "AsyncEvent" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("signal", typeof(AutoResetEvent));
            Add("AsyncSignal", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "AsyncSignal" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("signal", typeof(AutoResetEvent));
            paramList.Add("milisec", typeof(int));
            Add("AsyncWait", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "AsyncWait" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Atn", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Atan" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Beep", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Console", "Beep" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("date", typeof(DateTime));
            paramList.Add("offset_day", typeof(int));
            paramList.Add("offset_hour", typeof(int));
            paramList.Add("offset_minute", typeof(int));
            Add("Before", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Before" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CBool", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_BOOL);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CByte", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_BYTE);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CDbl", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_DOUBLE);
            paramList = new Dictionary<string, object>();
            paramList.Add("dir", typeof(object));
            Add("CDate", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "CDate" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            paramList.Add("ext", typeof(string));
            Add("ChangeExtension", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Path", "ChangeExtension" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dir", typeof(string));
            Add("ChDir", SystemItem.SystemItemType.SUB, -1, new string[] { "System.IO.Directory", "SetCurrentDirectory" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("Chr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_CHAR);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CInt", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_INT);
            paramList = new Dictionary<string, object>();
            paramList.Add("array", typeof(object));
            Add("Clear", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Clear" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CLong", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "", "" }, paramList, SystemItem.SystemItemConvert.TO_LONG);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            // Several script names differ from the C# method they name: Close and Open map to
            // CloseFile and OpenFile, LockFile and UnlockFile to Lock and Unlock, and SortKey to
            // SortByKey.
            Add("Close", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "CloseFile" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("message", typeof(string));
            Add("Confirm", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Win32API", "Confirm" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("oldPath", typeof(string));
            paramList.Add("newPath", typeof(string));
            Add("Copy", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Copy" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Cos", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Cos" }, paramList);
            //--- .NET interface class
            paramList = new Dictionary<string, object>();
            paramList.Add("asm", typeof(Assembly));
            paramList.Add("typeName", typeof(string));
            // Takes an Assembly as its first argument, such as the value Require returns, plus a
            // type name inside that assembly.
            Add("CreateInstance", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "CreateInstance" }, paramList);
            //--- Win32 COM
            paramList = new Dictionary<string, object>();
            paramList.Add("progId", typeof(string));
            Add("CreateObject", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "CreateObject" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("CStr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Convert", "ToString" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            paramList.Add("t", typeof(string));
            Add("CType", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "CType" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Cwd", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Directory", "GetCurrentDirectory" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Day", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Day" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("DayOfWeek", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "DayOfWeek" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("Delete", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Delete" }, paramList);
            paramList = new Dictionary<string, object>();
            // Names may contain a dot; this Diagnosis group targets Interpreter members whose
            // names do not always match word for word, for example GetSystemLastAddress maps to
            // Diagnosis_GetLastSystemAddress and GetGlobalSymbolDef has no Diagnosis_ prefix.
            Add("Diagnosis.DumpGlobalStorage", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_DumpGlobalStorage" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("level", typeof(int));
            Add("Diagnosis.DumpLocalStorage", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_DumpLocalStorage" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("start", typeof(int));
            paramList.Add("end", typeof(int));
            Add("Diagnosis.DumpIL", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_DumpIL" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.GetLocalDepth", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_GetLocalDepth" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("key", typeof(string));
            Add("Diagnosis.GetGlobalSymbolDef", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "GetGlobalSymbolDef" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.GetGlobalCount", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_GetGlobalCount" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.GetLastAddress", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_GetLastAddress" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.GetSystemLastAddress", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_GetLastSystemAddress" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("level", typeof(int));
            Add("Diagnosis.GetLocalCount", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_GetLocalCount" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.PeekAccStackTop", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_PeekAccStackTop" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.PeekCallStackTop", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_PeekCallStackTop" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.CallStackDepth", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_CallStackDepth" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Diagnosis.AccStackDepth", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Diagnosis_AccStackDepth" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("DoEvents", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "DoEvents" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            // DropVar and UnloadVar are two script names for the same Interpreter.UnloadVar
            // target.
            Add("DropVar", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "UnloadVar" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(StreamReader));
            // The target names the EndOfStream property of StreamReader, not the Eof method
            // defined in this class.
            Add("Eof", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.StreamReader", "EndOfStream" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            // Erase and Delete share the Delete method, so both remove either an empty directory
            // or a file.
            Add("Erase", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Delete" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            Add("Eval", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Eval" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Exp", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Exp" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("Exists", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Exists" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("FileAttr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "FileAttr" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("FileDate", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "FileDate" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("FileSize", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "FileSize" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("array", typeof(object));
            paramList.Add("start", typeof(int));
            paramList.Add("x", typeof(object));
            Add("Find", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Find" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("re", typeof(Regex));
            paramList.Add("start", typeof(int));
            paramList.Add("str", typeof(string));
            Add("FindPattern", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "FindPattern" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Fix", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Truncate" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("xx", typeof(object));
            // Format1 to Format5 fix the argument count at one to five values and each maps to the
            // method of the same name.
            Add("Format1", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Format1" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            Add("Format2", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Format2" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            Add("Format3", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Format3" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            paramList.Add("x4", typeof(object));
            Add("Format4", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Format4" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            paramList.Add("x4", typeof(object));
            paramList.Add("x5", typeof(object));
            Add("Format5", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Format5" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("year", typeof(int));
            paramList.Add("month", typeof(int));
            paramList.Add("day", typeof(int));
            Add("GetDate", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetDate" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("year", typeof(int));
            paramList.Add("month", typeof(int));
            paramList.Add("day", typeof(int));
            paramList.Add("hour", typeof(int));
            paramList.Add("minute", typeof(int));
            Add("GetDateTime", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetDateTime" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetDirectory", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Path", "GetDirectoryName" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dir", typeof(string));
            paramList.Add("pattern", typeof(string));
            Add("GetDirectories", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetDirectories" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetExtension", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Path", "GetExtension" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetFileInfo", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetFileInfo" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dir", typeof(string));
            paramList.Add("pattern", typeof(string));
            Add("GetFiles", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetFiles" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetFileName", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Path", "GetFileName" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetFileNameBody", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "GetFileNameBody" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetFullPath", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.IO.Path", "GetFullPath" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("GetGlocalVars", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "GetGlobalVars" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("url", typeof(string));
            Add("GetHttpClient", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "GetHttpClient" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("GetObject", SystemItem.SystemItemType.FUNCTION, -1, new[] { "nbasic.SystemCore", "GetObject" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(SymbolDef));
            Add("GetRef", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "GetRef" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            Add("GetValue", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "GetValue" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(int));
            Add("Hex", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Hex" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Hour", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Hour" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("address", typeof(int));
            Add("InitializeHttpClient", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "InitializeHttpClient" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("prefixes", typeof(object[]));
            paramList.Add("routeMap", typeof(Dictionary<object, object>));
            paramList.Add("address", typeof(int));
            Add("InitializeHttpServer", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "InitializeHttpServer" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Input", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Console", "ReadLine" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(List<object>));
            paramList.Add("x", typeof(object));
            paramList.Add("pos", typeof(int));
            Add("InsertAt", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "InsertAt" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            paramList.Add("typeName", typeof(string));
            Add("InstanceOf", SystemItem.SystemItemType.FUNCTION, -1, new[] { "nbasic.SystemCore", "InstanceOf" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("start", typeof(int));
            paramList.Add("search", typeof(string));
            Add("InStr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "InStr" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("addr", typeof(int));
            paramList.Add("subroutine", typeof(bool));
            paramList.Add("param", typeof(List<object>));
            Add("Invoke", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Invoke" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("f", typeof(string));
            Add("IsDirectory", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "IsDirectory" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("re", typeof(Regex));
            paramList.Add("str", typeof(string));
            Add("IsMatch", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "IsMatch" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            Add("IsNull", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "IsNull" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            Add("IsReadOnly", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "IsReadOnly" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            Add("IsSet", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "IsSet" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(List<object>));
            paramList.Add("delim", typeof(string));
            Add("Join", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Join" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("len", typeof(int));
            Add("Left", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Left" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("LastIndex", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "LastIndex" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("Len", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Len" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("LocalTime", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "LocalTime" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("LoadData", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "LoadData" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("stream", typeof(StreamReader));
            Add("LockFile", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Lock" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Log", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Log" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("LTrim", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "LTrim" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            Add("MkDir", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "MkDir" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("start", typeof(int));
            paramList.Add("len", typeof(int));
            Add("Mid", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Mid" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Minute", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Minute" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Month", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Month" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("oldPath", typeof(string));
            paramList.Add("newPath", typeof(string));
            Add("Move", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Move" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Now", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Now" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            paramList.Add("mode", typeof(string));
            Add("Open", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "OpenFile" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("ParentDir", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "ParentDir" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("url", typeof(string));
            paramList.Add("form", typeof(string));
            Add("PostHttpClient", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "PostHttpClient" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("xx", typeof(object[]));
            // PrintF and PrintF1 to PrintF5 all name the member PrintF and differ only in their
            // parameter lists, which line up with the overloads of that name below by argument
            // count.
            Add("PrintF", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            Add("PrintF1", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            Add("PrintF2", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            Add("PrintF3", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            paramList.Add("x4", typeof(object));
            Add("PrintF4", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("format", typeof(string));
            paramList.Add("x1", typeof(object));
            paramList.Add("x2", typeof(object));
            paramList.Add("x3", typeof(object));
            paramList.Add("x4", typeof(object));
            paramList.Add("x5", typeof(object));
            Add("PrintF5", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "PrintF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            paramList.Add("param", typeof(object[]));
            Add("PostEvent", SystemItem.SystemItemType.FUNCTION, -1, new[] { "nbasic.Interpreter", "PostEvent" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(SymbolDef));
            paramList.Add("value", typeof(object));
            Add("PutRef", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "PutRef" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            paramList.Add("value", typeof(object));
            Add("PutValue", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "PutValue" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Random", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Random" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("start", typeof(int));
            paramList.Add("end", typeof(int));
            Add("Range", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Range" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("ReadFile", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReadFile" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("ReadIniFile", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReadIniFile" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("ReadKey", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReadKey" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(StreamReader));
            Add("ReadLine", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReadLine" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("Re", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Re" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("ReadConnString", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReadConnString" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("ReceiveFromClipboard", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReceiveFromClipboard" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("keep", typeof(bool));
            Add("ReceiveFromForm", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ReceiveFromForm" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("var", typeof(string));
            Add("Ref", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.Interpreter", "Ref" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("array", typeof(List<object>));
            paramList.Add("pos", typeof(int));
            Add("RemoveAt", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "RemoveAt" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("array", typeof(List<object>));
            paramList.Add("start", typeof(int));
            paramList.Add("end", typeof(int));
            Add("RemoveRange", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "RemoveRange" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("search", typeof(object));
            paramList.Add("repstr", typeof(object));
            Add("Replace", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Replace" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("Require", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Require" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(object));
            Add("Reverse", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Reverse" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("len", typeof(int));
            Add("Right", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Right" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dir", typeof(string));
            Add("RmDir", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "RmDir" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("RTrim", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "RTrim" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Round", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Round" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            paramList.Add("default_vars", typeof(Dictionary<object, object>));
            Add("SaveData", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "SaveData" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("p", typeof(Dictionary<object, object>));
            Add("SaveAsVars", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "SaveAsVars" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Second", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Second" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("text", typeof(string));
            Add("SendToClipboard", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "SendToClipboard" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("text", typeof(string));
            paramList.Add("keep", typeof(bool));
            Add("SendToForm", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "SendToForm" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            paramList.Add("b", typeof(bool));
            Add("SetReadOnly", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "SetReadOnly" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("delegate", typeof(FunctionClass));
            paramList.Add("milisec", typeof(int));
            paramList.Add("duetime", typeof(int));
            // The function object supplies both the callback and its parameter values; milisec is
            // the repeat interval and duetime the delay before the first call.
            Add("SetTimeout", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "SetTimeout" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("value", typeof(int));
            paramList.Add("num", typeof(int));
            paramList.Add("option", typeof(int));
            Add("Shift", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Shift" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("ShowForm", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "ShowForm" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Sin", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Sin" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(object));
            Add("Sort", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Sort" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(object));
            Add("SortDownTo", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "SortDownTo" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("hash", typeof(Dictionary<object, object>));
            Add("SortKey", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "SortByKey" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("hash", typeof(Dictionary<object, object>));
            Add("SortByValue", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "SortByValue" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("milisec", typeof(double));
            Add("Sleep", SystemItem.SystemItemType.SUB, -1, new string[] { "System.Threading.Thread", "Sleep" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(object[]));
            paramList.Add("start", typeof(int));
            paramList.Add("end", typeof(int));
            Add("Slice", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Slice" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("separator", typeof(object));
            Add("Split", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Split" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Sqr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Sqrt" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("StripCRLF", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "StripCRLF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("StripLF", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "StripLF" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("StripQuote", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "StripQuote" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            paramList.Add("start", typeof(string));
            paramList.Add("stop", typeof(string));
            Add("Substr", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Substr" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(double));
            Add("Tan", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "System.Math", "Tan" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("fg", typeof(int));
            paramList.Add("bg", typeof(int));
            Add("TextColor", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "TextColor" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("arr", typeof(object[]));
            Add("ToArray", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ToArray" }, paramList);
            paramList = new Dictionary<string, object>();
            Add("Today", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Today" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(object[]));
            Add("ToList", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ToList" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("ToLower", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ToLower" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("ToUpper", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "ToUpper" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("str", typeof(string));
            Add("Trim", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Trim" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            Add("TrashBox", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "TrashBox" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(object));
            Add("TypeOf", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "TypeOf" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("name", typeof(string));
            Add("UnloadVar", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.Interpreter", "UnloadVar" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(StreamReader));
            Add("UnlockFile", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Unlock" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Utc", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Utc" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("x", typeof(string));
            Add("Val", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Val" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("w", typeof(StreamWriter));
            paramList.Add("s", typeof(string));
            Add("Write", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "Write" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("path", typeof(string));
            paramList.Add("s", typeof(string));
            Add("WriteFile", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "WriteFile" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("w", typeof(StreamWriter));
            paramList.Add("s", typeof(string));
            Add("WriteLine", SystemItem.SystemItemType.SUB, -1, new string[] { "nbasic.SystemCore", "WriteLine" }, paramList);
            paramList = new Dictionary<string, object>();
            paramList.Add("dt", typeof(DateTime));
            Add("Year", SystemItem.SystemItemType.FUNCTION, -1, new string[] { "nbasic.SystemCore", "Year" }, paramList);
        }

        /// <summary>
        /// Yields Items by index and rereads Count on each step, so entries appended during
        /// enumeration are yielded too instead of raising the exception a List enumerator would.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                yield return Items[i];
            }
        }

        /// <summary>
        /// Returns the value of a VAR or CONST entry, or the addr of a FUNCTION or SUB entry; an
        /// unknown name gives null.
        /// </summary>
        public object getItem(string name)
        {
            // This query is deferred: Count() runs it once to test for a match and GetEnumerator
            // runs it again to fetch the first match.
            var ite = from x in Items
                      where x.name == name
                      select x;
            if (ite.Count() == 0)
            {
                return null;
            }
            var it = ite.GetEnumerator();
            it.MoveNext();
            SystemItem item = it.Current;
            // Any other item type also gives null, so a VAR holding null cannot be told apart from
            // a missing name here; Contains answers that question.
            if ((item.itemType == SystemItem.SystemItemType.VAR) || (item.itemType == SystemItem.SystemItemType.CONST))
            {
                return item.value;
            }
            else if ((item.itemType == SystemItem.SystemItemType.FUNCTION) || (item.itemType == SystemItem.SystemItemType.SUB))
            {
                return item.addr;
            }
            return null;
        }

        /// <summary>
        /// Plain value registration; the two delegate overloads below store a GetStringList or
        /// GetString2Dictionary in place of a value.
        /// </summary>
        private void Add(string name, SystemItem.SystemItemType t, object v)
        {
            Items.Add(new SystemItem(name, t, v));
        }

        private void Add(string name, SystemItem.SystemItemType t, GetStringList closure)
        {
            Items.Add(new SystemItem(name, t, closure));
        }

        private void Add(string name, SystemItem.SystemItemType t, GetString2Dictionary closure)
        {
            Items.Add(new SystemItem(name, t, closure));
        }

        /// <summary>
        /// Routine registration; every call in the constructor passes -1 for a, and when omitted
        /// convert defaults to NONE and code to null.
        /// </summary>
        private void Add(string name, SystemItem.SystemItemType t, int a, object[] ope, Dictionary<string, object> pl, SystemItem.SystemItemConvert convert = SystemItem.SystemItemConvert.NONE, Instruction[] code = null)
        {
            Items.Add(new SystemItem(name, t, a, ope, pl, convert, code));
        }

        /// <summary>
        /// True when at least one entry has exactly this name; the comparison is case-sensitive, so
        /// "pi" does not find PI.
        /// </summary>
        public bool Contains(string name)
        {
            IEnumerable<SystemItem> ie = from sym in Items
                                         where sym.name == name
                                         select sym;
            return !(ie.Count() == 0);
        }

        /// <summary>
        /// Only the arguments after the script file are kept: the first argument containing ".bas"
        /// or ".bil" past its first character switches on collection, and that argument itself is
        /// left out.
        /// For "nbasic.exe test.bas a b" the result is ["a", "b"].
        /// </summary>
        public string[] getArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            List<string> newArgs = new List<string>();
            bool flag = false;
            for (int i = 0; i < args.Length; i++)
            {
                // The add runs before the extension test, which is why the argument that switches
                // collection on is itself left out of the result.
                if (flag)
                {
                    newArgs.Add(args[i]);
                }
                // A position greater than zero is required, so an argument that is exactly ".bas"
                // does not start collection; once set the flag stays set, so any later ".bas"
                // argument is kept as an ordinary argument, and with no script argument the result
                // is empty.
                if (args[i].LastIndexOf(".bas") > 0 || args[i].LastIndexOf(".bil") > 0)
                {
                    flag = true;
                }
            }
            return newArgs.ToArray();
        }

        /// <summary>
        /// Composite formatting with String.Format under the current culture: Format2("{0}-{1}", 3,
        /// "a") gives "3-a", and a placeholder index beyond the supplied values, such as
        /// Format1("{1}", 5), throws FormatException.
        /// </summary>
        public static string Format1(string format, object x)
        {
            return String.Format(format, x);
        }

        public static string Format2(string format, object x1, object x2)
        {
            return String.Format(format, x1, x2);
        }

        public static string Format3(string format, object x1, object x2, object x3)
        {
            return String.Format(format, x1, x2, x3);
        }

        public static string Format4(string format, object x1, object x2, object x3, object x4)
        {
            return String.Format(format, x1, x2, x3, x4);
        }

        public static string Format5(string format, object x1, object x2, object x3, object x4, object x5)
        {
            return String.Format(format, x1, x2, x3, x4, x5);
        }

        /// <summary>
        /// Evaluates one expression by running it through a separate pipeline and returns the value
        /// getStackTop reports. Failure at any stage gives null, so null stands both for a failed
        /// evaluation and for an expression whose value is null.
        /// </summary>
        public static object Eval(string expr)
        {
            LogClass log = new LogClass(null, true);
            Scanner scanner = new Scanner(log);
            // The expression text is spliced in unchanged with no quoting, so it must form a valid
            // right-hand side: Eval("1+2") builds "$dummy=1+2;".
            string line = "$dummy" + "=" + expr + ";";
            // Scanner, Parser and the il object each report success as a bool from apply, and the
            // method stops with null at the first false.
            bool ret = scanner.apply(line, false, false);
            if (ret == false)
            {
                return null;
            }
            Parser parser = new Parser(log);
            ret = parser.apply(scanner);
            if (ret == false)
            {
                return null;
            }
            IL il = new IL(log, IL.score, false, null);
            ret = il.apply(parser);
            if (ret == false)
            {
                return null;
            }
            // A new interpreter with a stack size of 100 is built for every call, so nothing from
            // the caller's running interpreter is visible to the expression.
            Interpreter exec = new Interpreter(il, 100, log);
            int pc;
            // Execution starts at address 0 with Interpreter.NoBreak; the final pc returned
            // through the out parameter is not used.
            int result = exec.execute(0, Interpreter.NoBreak, out pc);
            if (result == Interpreter.ERROR)
            {
                return null;
            }
            object top = exec.getStackTop();
            return top;
        }

        /// <summary>
        /// Creates seven interpreters over one code object, stack size and logger and pushes them
        /// so exec7 ends on top. The stack is not cleared first, so a second call adds seven more
        /// entries while the exec1 to exec7 fields then refer only to the newest set.
        /// </summary>
        public static void initStock(IL code, int stackSize, LogClass logger)
        {
            exec1 = new Interpreter(code, stackSize, logger);
            exec2 = new Interpreter(code, stackSize, logger);
            exec3 = new Interpreter(code, stackSize, logger);
            exec4 = new Interpreter(code, stackSize, logger);
            exec5 = new Interpreter(code, stackSize, logger);
            exec6 = new Interpreter(code, stackSize, logger);
            exec7 = new Interpreter(code, stackSize, logger);
            execStock.Push(exec1);
            execStock.Push(exec2);
            execStock.Push(exec3);
            execStock.Push(exec4);
            execStock.Push(exec5);
            execStock.Push(exec6);
            execStock.Push(exec7);
        }

        /// <summary>
        /// Lowercase hexadecimal with no prefix or padding; negative values show their 32-bit two's
        /// complement: Hex(255) gives "ff" and Hex(-1) gives "ffffffff".
        /// </summary>
        public static string Hex(int x)
        {
            return $"{x:x}";
        }

        /// <summary>
        /// Mode "r" opens a reader, "w" creates or truncates the file for writing, and "a" appends,
        /// creating the file if needed; all use Encoding.Default. The mode test is case-sensitive,
        /// so "R" or any other text returns null.
        /// </summary>
        public static object OpenFile(string path, string mode = "r")
        {
            switch (mode)
            {
                case "r":
                    return new StreamReader(path, Encoding.Default);
                case "w":
                    return new StreamWriter(path, false, Encoding.Default);
                case "a":
                    return new StreamWriter(path, true, Encoding.Default);
            }
            return null;
        }

        /// <summary>
        /// Anything that is not a StreamReader is cast to StreamWriter, so passing another
        /// TextReader, such as the $Stdin reader, throws InvalidCastException.
        /// </summary>
        public static void CloseFile(object fs)
        {
            if (fs is StreamReader)
            {
                ((StreamReader)fs).Close();
            }
            else
            {
                ((StreamWriter)fs).Close();
            }
        }

        /// <summary>
        /// Returns the next line without its line terminator, or null once the end of the stream
        /// has been reached.
        /// </summary>
        public static string ReadLine(StreamReader fs)
        {
            return fs.ReadLine();
        }

        /// <summary>
        /// Accepts any TextReader, such as the console reader stored in $Stdin.
        /// </summary>
        public static string ReadLine(TextReader fs)
        {
            return fs.ReadLine();
        }

        /// <summary>
        /// Console.ReadKey echoes the key and blocks until one is pressed; it throws
        /// InvalidOperationException when standard input is redirected.
        /// </summary>
        public static string ReadKey()
        {
            ConsoleKeyInfo key = Console.ReadKey();
            string ret = "";
            // Keys with no character, such as arrows or function keys, report KeyChar 0 and are
            // returned by their ConsoleKey name, for example "UpArrow"; pressing a returns "a" and
            // Enter returns "\r".
            if (key.KeyChar != 0)
            {
                ret = new string(key.KeyChar, 1);
            }
            else
            {
                ret = key.Key.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Writes the text followed by the writer's newline; Write does the same without the
        /// newline. The TextWriter overloads accept the $Stdout and $Stderr writers.
        /// </summary>
        public static void WriteLine(StreamWriter fs, string line)
        {
            fs.WriteLine(line);
        }

        public static void WriteLine(TextWriter fs, string line)
        {
            fs.WriteLine(line);
        }

        public static void Write(StreamWriter fs, string str)
        {
            fs.Write(str);
        }

        public static void Write(TextWriter fs, string line)
        {
            fs.Write(line);
        }

        /// <summary>
        /// True once the reader has no more characters to return, at which point ReadLine gives
        /// null.
        /// </summary>
        public static bool Eof(StreamReader fs)
        {
            return fs.EndOfStream;
        }

        /// <summary>
        /// Type.GetType needs a namespace-qualified name such as "System.Int32", and an
        /// assembly-qualified one for types outside the core library and this assembly; an
        /// unresolved name yields null and Convert.ChangeType then throws. CType("42",
        /// "System.Int32") returns the int 42.
        /// </summary>
        public static object CType(object x, string typeName)
        {
            Type t = Type.GetType(typeName);
            return Convert.ChangeType(x, t);
        }

        public static object Dup(object x)
        {
            object newInstance = new object();
            newInstance = x;
        return newInstance;
        }

        /// <summary>
        /// Writes the formatted text plus a newline to the console, where Format1 to Format5 return
        /// it instead; the same composite format rules apply.
        /// </summary>
        public static void PrintF(string format, object x1)
        {
        Console.WriteLine(format, x1);
        }
        public static void PrintF(string format, object x1, object x2)
        {
            Console.WriteLine(format, x1, x2);
        }

        public static void PrintF(string format, object x1, object x2, object x3)
        {
            Console.WriteLine(format, x1, x2, x3);
        }

        public static void PrintF(string format, object x1, object x2, object x3, object x4)
        {
            Console.WriteLine(format, x1, x2, x3, x4);
        }

        public static void PrintF(string format, object x1, object x2, object x3, object x4, object x5)
        {
            Console.WriteLine(format, x1, x2, x3, x4, x5);
        }

        /// <summary>
        /// True for an existing file or an existing directory; use IsDirectory to tell the two
        /// apart.
        /// </summary>
        public static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Loads an assembly from a file path and returns it, so a script can pass it to
        /// CreateInstance together with a type name.
        /// </summary>
        public static Assembly Require(string path)
        {
            Assembly asm = Assembly.LoadFrom(path);
            return asm;
        }

        /// <summary>
        /// Now returns local date and time; Today returns the local date with the time set to
        /// midnight.
        /// </summary>
        public static DateTime Now()
        {
            return DateTime.Now;
        }

        public static DateTime Today()
        {
            return DateTime.Today;
        }

        /// <summary>
        /// Convert.ToDateTime parses strings with the current culture, so the accepted date formats
        /// depend on the machine's settings; unparsable text throws FormatException.
        /// </summary>
        public static DateTime CDate(object x)
        {
            return Convert.ToDateTime(x);
        }

        public static int Year(DateTime x)
        {
            return x.Year;
        }

        public static int Month(DateTime x)
        {
            return x.Month;
        }

        public static int Day(DateTime x)
        {
            return x.Day;
        }

        public static int Hour(DateTime x)
        {
            return x.Hour;
        }

        public static int Minute(DateTime x)
        {
            return x.Minute;
        }

        public static int Second(DateTime x)
        {
            return x.Second;
        }

        /// <summary>
        /// Both start and stop are inclusive zero-based positions: Substr("abcdef", 1, 3) takes
        /// length 3 - 1 + 1 = 3 and gives "bcd". Any exception, from an out-of-range position or a
        /// null string, is swallowed and "" is returned.
        /// </summary>
        public static string Substr(string str, int start, int stop)
        {
            string ret = "";
            try
            {
                ret = str.Substring(start, stop - start + 1);
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Any len larger than the string, or a negative one, makes Substring throw and the result
        /// is "" rather than the whole string: Left("abc", 2) gives "ab" while Left("abc", 5) gives
        /// "".
        /// </summary>
        public static string Left(string str, int len)
        {
            string ret = "";
            try
            {
                ret = str.Substring(0, len);
            }
            catch
            {
            }
            return ret;
        }

        public static string Right(string str, int len)
        {
            string ret = "";
            try
            {
                // The start is counted back from the end: Right("abcdef", 2) gives pos 4 and "ef";
                // a len longer than the string makes pos negative and the result "".
                int pos = str.Length - len;
                ret = str.Substring(pos, len);
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Removes white space from both ends; LTrim and RTrim trim only the start or the end, and
        /// all three throw on null.
        /// </summary>
        public static string Trim(string str)
        {
            return str.Trim();
        }

        public static string LTrim(string str)
        {
            return str.TrimStart();
        }

        public static string RTrim(string str)
        {
            return str.TrimEnd();
        }

        /// <summary>
        /// Start is zero-based and len counts characters, so Mid("abcdef", 1, 3) gives "bcd";
        /// unlike Left, Right and Substr there is no exception handling, so out-of-range values
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static string Mid(string str, int start, int len)
        {
            return str.Substring(start, len);
        }

        public static int Len(object x)
        {
            // Stays -1 for null and for types with no length, such as a number: Len(42) gives -1.
            int ret = -1;
            if (x is string)
            {
                ret = ((string)x).Length;
            }
            else if (x is Array)
            {
                ret = ((Array)x).Length;
            }
            else if (x is List<object>)
            {
                ret = ((List<object>)x).Count;
            }
            else if (x is Dictionary<object, object>)
            {
                ret = ((Dictionary<object, object>)x).Count;
            }
            else if (x is ICollection)
            {
                // The last test catches other collections, such as the environment dictionary in
                // $Env or the Queue in $Queue.
                ret = ((ICollection)x).Count;
            }
            return ret;
        }

        /// <summary>
        /// Each item is turned into text with ToString, so Join([1, "a", 2.5], ",") gives
        /// "1,a,2.5"; a null item throws NullReferenceException.
        /// </summary>
        public static string Join(List<object> list, string delim)
        {
            List<string> strs = new List<string>();
            list.ForEach(delegate (object item)
           {
               strs.Add(item.ToString());
           }
           );
            return String.Join(delim, strs);
        }

        public static string[] Split(string str, object separator)
        {
            if (separator is string)
            {
                string s = (string)separator;
                // Only the first character of a string separator is used, so Split("a,b;c", ",;")
                // splits at the comma alone; an empty separator string throws
                // IndexOutOfRangeException, and a separator that is neither a string nor a Regex
                // returns null.
                char delim = s[0];
                return str.Split(delim);
            }
            if (separator is Regex)
            {
                Regex reg = (Regex)separator;
                return reg.Split(str);
            }
            return null;
        }

        public static string Replace(string str, object search, object repstr)
        {
            if (search is string)
            {
                // Replaces every ordinal occurrence; repstr goes through ToString, so a number can
                // serve as the replacement text.
                return str.Replace((string)search, repstr.ToString());
            }
            if (search is Regex)
            {
                Regex reg = (Regex)search;
                // With a Regex, repstr is a replacement pattern, so $1 and similar substitutions
                // refer to the match's groups.
                return reg.Replace(str, repstr.ToString());
            }
            return null;
        }

        public static int InStr(string str, int start, string search)
        {
            // Zero-based search from start: InStr("hello", 0, "l") gives 2 and a missing text
            // gives -1; a start beyond the string's length throws.
            return str.IndexOf(search, start);
        }

        /// <summary>
        /// Tries an int first, then a double, then the &amp;H hexadecimal form: "42" gives the int
        /// 42, "3.5" the double 3.5, and "2147483648", too big for an int, comes back as a double.
        /// Both numeric parses use the current culture. Anything else gives null.
        /// </summary>
        public static object Val(string str)
        {
            int i;
            if (Int32.TryParse(str, out i))
            {
                return i;
            }
            double d;
            if (Double.TryParse(str, out d))
            {
                return d;
            }
            // At least three characters are required, so "&H" alone gives null; the digits after
            // the prefix are read in base 16, "&HFF" giving 255 and "&HFFFFFFFF" giving -1, while
            // invalid hex digits throw FormatException.
            if (str.Length >= 3)
            {
                if (str[0] == '&')
                {
                    if ((str[1] == 'H') || (str[1] == 'h'))
                    {
                        string s = str.Substring(2);
                        int x = Convert.ToInt32(s, 16);
                        return x;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the current culture's casing rules; ToUpper does the same in the other direction.
        /// </summary>
        public static string ToLower(string str)
        {
            return str.ToLower();
        }

        public static string ToUpper(string str)
        {
            return str.ToUpper();
        }

        /// <summary>
        /// Returns the runtime type of the value; a null argument throws NullReferenceException.
        /// </summary>
        public static Type TypeOf(object x)
        {
            return x.GetType();
        }

        /// <summary>
        /// Tests for exact type equality, not inheritance: InstanceOf(1, "System.Int32") is true
        /// while InstanceOf(1, "System.Object") is false, and an unresolved type name compares
        /// against null and gives false.
        /// </summary>
        public static bool InstanceOf(object x, string typeName)
        {
            Type T = Type.GetType(typeName);
            return x.GetType() == T;
        }

        /// <summary>
        /// Returns the matching file paths built on dir as given; the pattern accepts the * and ?
        /// wildcards, and the one-argument overload lists every file.
        /// </summary>
        public static string[] GetFiles(string dir, string pattern)
        {
            return Directory.GetFiles(dir, pattern);
        }

        public static string[] GetFiles(string dir)
        {
            return Directory.GetFiles(dir);
        }

        /// <summary>
        /// Same as GetFiles but for subdirectories; neither call descends below dir.
        /// </summary>
        public static string[] GetDirectories(string dir, string pattern)
        {
            return Directory.GetDirectories(dir, pattern);
        }

        public static string[] GetDirectories(string dir)
        {
            return Directory.GetDirectories(dir);
        }

        /// <summary>
        /// False both for a plain file and for a path that does not exist.
        /// </summary>
        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// A directory is removed only when it is empty, since Directory.Delete without the
        /// recursive flag throws for a directory with contents; use RmDir for a whole tree. A path
        /// that exists as neither does nothing.
        /// </summary>
        public static void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Chooses the directory or file move by what oldName currently is; if oldName does not
        /// exist nothing happens.
        /// </summary>
        public static void Move(string oldName, string newName)
        {
            if (Directory.Exists(oldName))
            {
                Directory.Move(oldName, newName);
            }
            else if (File.Exists(oldName))
            {
                File.Move(oldName, newName);
            }
        }

        /// <summary>
        /// Returns the full path of the parent; for a root path Directory.GetParent returns null
        /// and reading FullName then throws.
        /// </summary>
        public static string ParentDir(string path)
        {
            DirectoryInfo dirInfo = Directory.GetParent(path);
            return dirInfo.FullName;
        }

        /// <summary>
        /// Starts a thread-pool Timer that calls func with its current parameter values. The
        /// returned Timer has to stay referenced, since a Timer that is no longer referenced can be
        /// collected and stop firing.
        /// </summary>
        public static Timer SetTimeout(FunctionClass func, int milisec, int duetime)
        {
            // Parameter values are copied out of func.PList once, when the timer is created, so
            // every tick passes the same values.
            int cnt = func.PList.Count();
            object[] _params = new object[cnt];
            int i;
            for (i = 0; i < cnt; i++)
            {
                _params[i] = func.PList.getItem(i);
            }
            TimerCallback cb = new TimerCallback(delegate (Object state)
            {
                // The static exec is read each time the callback fires, not when the timer is set,
                // so it uses whatever interpreter exec refers to at that moment.
                func.Callback(exec, _params);
            }
            );
            // The first call comes after duetime milliseconds and then repeats every milisec
            // milliseconds; a milisec of Timeout.Infinite, -1, fires only once.
            Timer timer = new Timer(cb, null, duetime, milisec);
            return timer;
        }

        /// <summary>
        /// Creates an AutoResetEvent in the unsignalled state for use with AsyncWait and
        /// AsyncSignal.
        /// </summary>
        public static AutoResetEvent AsyncEvent()
        {
            AutoResetEvent signal = new AutoResetEvent(false);
            return signal;
        }

        public static void AsyncWait(AutoResetEvent autoEvent, int milisec)
        {
            // A negative time waits without limit; otherwise WaitOne waits up to milisec
            // milliseconds, and since its result is discarded a timeout and a signal look the same
            // to the caller.
            if (milisec < 0)
            {
                autoEvent.WaitOne();
            }
            else
            {
                autoEvent.WaitOne(milisec, true);
            }
        }

        public static void AsyncSignal(AutoResetEvent autoEvent)
        {
            // Releases one waiter and the event resets itself; a signal with no waiter stays
            // pending until the next wait.
            autoEvent.Set();
        }

        public static void TextColor(int fgColor, int bgColor)
        {
            // Both numbers must lie in 0 to 15 for the colours to change; if either is outside,
            // for example TextColor(-1, 0), the console colours are reset instead. TextColor(14,
            // 1) sets yellow text on dark blue.
            if ((fgColor >= 0) && (fgColor <= 15) && (bgColor >= 0) && (bgColor <= 15))
            {
                ConsoleColor fg = IntToConsoleColor(fgColor);
                ConsoleColor bg = IntToConsoleColor(bgColor);
                Console.ForegroundColor = fg;
                Console.BackgroundColor = bg;
                return;
            }
            Console.ResetColor();
        }

        public static ConsoleColor IntToConsoleColor(int c)
        {
            // Numbers outside 0 to 15 fall through the switch and yield Black.
            ConsoleColor ret = ConsoleColor.Black;
            switch (c)
            {
                case 0: ret = ConsoleColor.Black; break;
                case 1: ret = ConsoleColor.DarkBlue; break;
                case 2: ret = ConsoleColor.DarkGreen; break;
                case 3: ret = ConsoleColor.DarkCyan; break;
                case 4: ret = ConsoleColor.DarkRed; break;
                case 5: ret = ConsoleColor.DarkMagenta; break;
                case 6: ret = ConsoleColor.DarkYellow; break;
                case 7: ret = ConsoleColor.Gray; break;
                case 8: ret = ConsoleColor.DarkGray; break;
                case 9: ret = ConsoleColor.Blue; break;
                case 10: ret = ConsoleColor.Green; break;
                case 11: ret = ConsoleColor.Cyan; break;
                case 12: ret = ConsoleColor.Red; break;
                case 13: ret = ConsoleColor.Magenta; break;
                case 14: ret = ConsoleColor.Yellow; break;
                case 15: ret = ConsoleColor.White; break;
            }
            return ret;
        }

        public static void Alert(string message)
        {
            Win32API.Alert(message);
        }

        public static bool Confirm(string message)
        {
            // True only when the dialog result equals Win32API.IDOK; every other result counts as
            // false.
            bool yesno = Win32API.Confirm(message) == Win32API.IDOK;
            return yesno;
        }

        /// <summary>
        /// Reads the whole file with Encoding.Default; WriteFile replaces or creates the file and
        /// AppendFile adds to its end, creating it if missing, with the same encoding.
        /// </summary>
        public static string ReadFile(string path)
        {
            string text = File.ReadAllText(path, Encoding.Default);
            return text;
        }

        public static void WriteFile(string path, string str)
        {
            File.WriteAllText(path, str, Encoding.Default);
        }

        public static void AppendFile(string path, string str)
        {
            File.AppendAllText(path, str, Encoding.Default);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parent directories and succeeds when the
        /// directory already exists, so false means an exception was raised, for example an invalid
        /// path or missing permission.
        /// </summary>
        public static bool MkDir(string path)
        {
            bool ret = true;
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Constructing a FileInfo does not check that the file exists; its Exists property reports
        /// that.
        /// </summary>
        public static FileInfo GetFileInfo(string path)
        {
            FileInfo info = new FileInfo(path);
            return info;
        }

        public static string GetFileNameBody(string path)
        {
            // [C#] ファイルのパスから拡張子を除いたものを取得
            string fileName = Path.GetFileName(path);
            // Only the last dot counts: "archive.tar.gz" gives "archive.tar", a name without a dot
            // comes back whole, and ".profile" gives "" because the dot sits at position 0.
            int pos = fileName.LastIndexOf('.');
            if (pos < 0)
            {
                return fileName;
            }
            else
            {
                string body = fileName.Substring(0, pos);
                return body;
            }
        }

        public static void Serailize(string path)
        {
        }

        public static void DeSerailize(string path)
        {
        }

        /// <summary>
        /// Sorts an object[] or List&lt;object&gt; in place in ascending order; other types are
        /// left untouched. [3, 1.5, 2] becomes [1.5, 2, 3].
        /// </summary>
        public static void Sort(object arr)
        {
            if (arr is object[])
            {
                object[] _arr = (object[])arr;
                Array.Sort(_arr, CompareNumbersByValue);
                return;
            }
            if (arr is List<object>)
            {
                List<object> _arr = (List<object>)arr;
                _arr.Sort(CompareNumbersByValue);
            }
        }

        // Ints and doubles, also mixed, are compared as doubles; other values as before.
        private static int CompareNumbersByValue(object x, object y)
        {
            return (x is int || x is double) && (y is int || y is double)
                ? Convert.ToDouble(x).CompareTo(Convert.ToDouble(y)) : Comparer<object>.Default.Compare(x, y);
        }

        public class DownToComparer : IComparer
        {
            int IComparer.Compare(Object x, Object y)
            {
                // Arguments are swapped so the sort runs from largest to smallest, and strings are
                // compared without regard to case; ints and doubles, also mixed, by value.
                if ((x is int || x is double) && (y is int || y is double))
                    return Convert.ToDouble(y).CompareTo(Convert.ToDouble(x));
                // CaseInsensitiveComparer folds case with the current culture for strings and
                // falls back to ordinary comparison otherwise, which throws for values that cannot
                // be compared, such as a string against a number.
                return new CaseInsensitiveComparer().Compare(y, x);
            }
        }

        /// <summary>
        /// Sorts in place from largest to smallest, but the two collection types use different
        /// comparers: arrays compare strings case-insensitively and throw on mixed types, while
        /// lists compare strings case-sensitively and treat mixed types as equal.
        /// </summary>
        public static void SortDownTo(object arr)
        {
            if (arr is object[])
            {
                object[] _arr = (object[])arr;
                Array.Sort(_arr, new DownToComparer());
                return;
            }
            if (arr is List<object>)
            {
                List<object> _arr = (List<object>)arr;
                DownToComparerGeneric comparer = new DownToComparerGeneric();
                _arr.Sort(comparer);
            }
        }

        public class DownToComparerGeneric : IComparer<object>
        {
            public int Compare(object x, object y)
            {
                if ((x is int) && (y is int))
                {
                    // Swapping the operands turns ascending into descending: for x = 3 and y = 5
                    // the result is 2, which places 3 after 5.
                    return (int)y - (int)x;
                }
                if ((x is int || x is double) && (y is int || y is double))
                {
                    // Doubles, and ints mixed with doubles, are compared by value as doubles.
                    return Convert.ToDouble(y).CompareTo(Convert.ToDouble(x));
                }
                if ((x is string) && (y is string))
                {
                    // String.Compare is culture-sensitive and case-sensitive here, unlike the
                    // array path through DownToComparer.
                    return String.Compare((string)y, (string)x);
                }
                // Values of other mixed types, or of types other than int, double and string,
                // compare as equal.
                return 0;
            }
        }

        public static void SortByKey(Dictionary<object, object> hash)
        {
            // The sorted copy is built before the dictionary is cleared; clearing first would
            // leave nothing to copy. Keys are compared with the default comparer, so mixing key
            // types such as ints and strings throws here, before any change to the dictionary.
            var sortedDictionary = new SortedDictionary<Object, Object>(hash);
            // The caller's dictionary is emptied and refilled in key order.
            hash.Clear();
            foreach (var key in sortedDictionary.Keys)
            {
                hash.Add(key, sortedDictionary[key]);
            }
        }

        public static void SortByValue(Dictionary<object, object> hash)
        {
            // The caller's dictionary is emptied and refilled in value order.
            var sortedDictionary = hash.OrderBy(kv => kv.Value).ToList();
            // ToList has already materialised the ordered pairs; OrderBy alone is deferred, and
            // clearing before enumerating it would leave nothing to copy back. Values are compared
            // with the default comparer, so mixed value types throw.
            hash.Clear();
            foreach (var kv in sortedDictionary)
            {
                hash.Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Reverses an object[] or List&lt;object&gt; in place; other types are left untouched.
        /// </summary>
        public static void Reverse(object arr)
        {
            if (arr is object[])
            {
                object[] _arr = (object[])arr;
                Array.Reverse(_arr);
                return;
            }
            if (arr is List<object>)
            {
                List<object> _arr = (List<object>)arr;
                _arr.Reverse();
            }
        }

        public static object Slice(object arr, int start, int end)
        {
            // top, bottom = 0, 3
            // end = bottom - top + 1
            if (arr is object[])
            {
                object[] _arr = (object[])arr;
                // The end index is inclusive: Slice([a, b, c, d], 1, 2) takes 2 items and gives
                // [b, c]. Skip and Take clamp to the available items, so a start past the end or
                // an end before start yields an empty array rather than an exception.
                object[] ret = _arr.Skip(start).Take(end - start + 1).ToArray();
                return ret;
            }
            if (arr is List<object>)
            {
                List<object> _arr = (List<object>)arr;
                // A List<object> also yields a new object[], not a list, so the result's type does
                // not depend on the input type.
                object[] ret = _arr.Skip(start).Take(end - start + 1).ToArray();
                return ret;
            }
            return null;
        }

        public static int Find(object arr, int start, object a)
        {
            if (arr is object[])
            {
                object[] _arr = (object[])arr;
                // IndexOf uses Equals, so a boxed int 1 does not match a double 1.0; a start
                // beyond the length throws ArgumentOutOfRangeException, and types other than
                // object[] and List<object> give -1.
                int pos = Array.IndexOf(_arr, a, start);
                return pos;
            }
            if (arr is List<object>)
            {
                List<object> _arr = (List<object>)arr;
                int pos = _arr.IndexOf(a, start);
                return pos;
            }
            return -1;
        }

        public static Dictionary<object, object> ReadIniFile(string path)
        {
            // A section line starts with "[" and has at least one character before a later "]"; a
            // key line must start with a word character and contain "=", so lines starting with
            // ";", "#" or white space are ignored.
            Regex get_section = new Regex("^\\[.+\\]");
            Regex get_value = new Regex("^\\w.*=.*");
            Dictionary<object, object> value = new Dictionary<object, object>();
            string section = "";
            string[] lines = File.ReadAllLines(path, Encoding.Default);
            foreach (string line in lines)
            {
                if (get_section.IsMatch(line))
                {
                    // The section name is the text between the opening bracket and the first "]":
                    // "[db]" gives "db".
                    section = line.Substring(1, line.IndexOf(']') - 1);
                }
                else if (get_value.IsMatch(line))
                {
                    // The key ends at the first "="; the value is all the text after it, so a
                    // value such as a connection string keeps its own "=" signs.
                    string[] val = line.Split(new char[] { '=' }, 2);
                    if (section != "")
                    {
                        // Keys inside a section are prefixed with its name: a line "host =
                        // localhost" after "[db]" is stored under "db.host" with the value
                        // "localhost". Keys before any section keep their bare name.
                        val[0] = section + "." + val[0].Trim();
                    }
                    else
                    {
                        val[0] = val[0].Trim();
                    }
                    // Only leading white space is removed from the value, so trailing spaces stay
                    // part of it.
                    val[1] = val[1].TrimStart();
                    // A key repeated within the same section makes Dictionary.Add throw
                    // ArgumentException, and the whole read fails.
                    value.Add(val[0], val[1]);
                }
            }
            return value;
        }

        public static string ReadConnString(string path)
        {
            string ret = "";
            string[] lines = new string[0];
            if (File.Exists(path))
            {
                lines = File.ReadAllLines(path);
            }
            if (lines.Length > 0)
            {
				// Lines are joined with no separator and only the outer ends are trimmed: lines
				// "Server=x;" and "Database=y" give "Server=x;Database=y".
				ret = String.Join("", lines);
                ret = ret.Trim();
            }
            return ret;
        }

        public static void AddRange(List<object> a, object b)
        {
            // Appends the elements of an object[] or List<object> to a; any other type of b is
            // ignored without an error.
            if (b is object[])
            {
                a.AddRange((object[])b);
                return;
            }
            if (b is List<object>)
            {
                a.AddRange((List<object>)b);
                return;
            }
        }

        public static void AddItem(List<object> a, object item)
        {
            a.Add(item);
        }

        public static void RemoveRange(List<object> a, int start, int end)
        {
            // The end index is inclusive: on a list of five items, RemoveRange(a, 1, 2) removes
            // indexes 1 and 2. A negative end removes from start through the last item, so start 2
            // and end -1 removes indexes 2 to 4.
            int cnt = end - start + 1;
            if (end < 0)
            {
                cnt = a.Count() - start;
            }
            a.RemoveRange(start, cnt);
        }

        public static void RemoveAt(List<object> a, int pos)
        {
            // An out-of-range position falls back to the last item; on an empty list that yields
            // -1 and List.RemoveAt throws ArgumentOutOfRangeException.
            if ((pos < 0) || (pos >= a.Count))
            {
                pos = a.Count - 1; // delete the last item
            }
            a.RemoveAt(pos);
        }

        public static void InsertAt(List<object> a, object x, int pos)
        {
            // A negative or too-large position appends at the end; position Count also takes this
            // branch and gives the same result, and an empty list accepts position 0.
            if ((pos < 0) || (pos >= a.Count))
            {
                pos = a.Count; // insert at the last (should be equal to Add)
            }
            a.Insert(pos, x);
        }

        public static void Clear(object a)
        {
            // Empties a List<object> or Dictionary<object, object>; any other type is left
            // untouched.
            if (a is List<object>)
            {
                ((List<object>)a).Clear();
                return;
            }
            if (a is Dictionary<object, object>)
            {
                ((Dictionary<object, object>)a).Clear();
                return;
            }
        }

        public static object[] ToArray(List<object> list)
        {
            // Returns a new array, so later changes to the list do not show in it.
            object[] arr = list.ToArray();
            return arr;
        }

        public static int LastIndex(object a)
        {
            // Index of the last element or character: [a, b, c] gives 2, an empty collection or
            // string gives -1, and unsupported types also give -1.
            if (a is object[])
            {
                return ((object[])a).Length - 1;
            }
            if (a is List<object>)
            {
                return ((List<object>)a).Count - 1;
            }
            if (a is string)
            {
                return ((string)a).Length - 1;
            }
            return -1;
        }

        public static DateTime GetDateTime(int year, int month, int day, int hour, int minute)
        {
            // Seconds are always 0, and values that do not form a valid date, such as month 13,
            // throw ArgumentOutOfRangeException; GetDate gives midnight of the day.
            return new DateTime(year, month, day, hour, minute, 0);
        }

        public static DateTime GetDate(int year, int month, int day)
        {
            return new DateTime(year, month, day);
        }

        public static DateTime Before(DateTime dt, int day, int hour, int minute)
        {
            // TimeSpan accepts values beyond their usual ranges, so Before(dt, 1, 2, 30) moves
            // back 1 day 2 hours 30 minutes and After(dt, 0, 36, 0) moves forward a day and a
            // half; negative values reverse the direction.
            TimeSpan span = new TimeSpan(day, hour, minute, 0);
            DateTime newDt = dt.Add(-span);
            return newDt;
        }

        public static DateTime After(DateTime dt, int day, int hour, int minute)
        {
            TimeSpan span = new TimeSpan(day, hour, minute, 0);
            DateTime newDt = dt.Add(span);
            return newDt;
        }

        public static string DayOfWeek(DateTime dt)
        {
            // Returns the English enum name, such as "Sunday", whatever the current culture.
            return dt.DayOfWeek.ToString();
        }

        public static DateTime LocalTime(DateTime dt)
        {
            // ToLocalTime treats a value of unspecified kind as UTC and returns a local-kind value
            // unchanged; ToUniversalTime in Utc treats an unspecified value as local time.
            return dt.ToLocalTime();
        }

        public static DateTime Utc(DateTime dt)
        {
            return dt.ToUniversalTime();
        }

        public static bool IsMatch(Regex re, string str)
        {
            return (re.IsMatch(str));
        }

        public static object[] FindPattern(Regex re, int start, string str)
        {
            // Searches from character position start and returns [index, length, matched text] or
            // null: with the pattern \d+, start 0 and "ab12c" the result is [2, 2, "12"], and
            // index plus length is where a further search can begin.
            Match match = re.Match(str, start);
            if (match.Success)
            {
                object[] arr = { match.Index, match.Length, match.Value };
                return arr;
            }
            return null;
        }

        public static object GetObject(string path)
        {
            // Late-bound COM access through the Visual Basic runtime: GetObject binds to an object
            // from a file path, and CreateObject below creates one from a programmatic identifier.
            return Interaction.GetObject(path);
        }

        public static object CreateObject(string progId)
        {
            return Interaction.CreateObject(progId);
        }

        public static Regex Re(string str)
        {
            // Compiles the pattern with default options, so matching is case-sensitive; an invalid
            // pattern throws ArgumentException.
            Regex reg = new Regex(str);
            return reg;
        }

        public static double Random()
        {
            // A value from 0.0 up to, but not including, 1.0.
            double ret = rnd.NextDouble();
            return ret;
        }

        public static void Lock(object x)
        {
            // The reader or writer must wrap a FileStream, or the cast throws; the lock covers the
            // file's length at the time of the call. Mono can lock only a stream open for writing.
            var stream = (FileStream)(x is StreamReader ? ((StreamReader)x).BaseStream : ((StreamWriter)x).BaseStream);
            stream.Lock(0, stream.Length);
        }

        public static void Unlock(object x)
        {
            // Unlock must cover the same byte range as the earlier Lock, so the file's length has
            // to be unchanged between the two calls; the stream must also wrap a FileStream, as
            // for Lock.
            var stream = (FileStream)(x is StreamReader ? ((StreamReader)x).BaseStream : ((StreamWriter)x).BaseStream);
            stream.Unlock(0, stream.Length);
        }

        public static int FileAttr(string path)
        {
            FileInfo info = new FileInfo(path);

            // Builds its own bit set rather than passing FileAttributes through: ReadOnly 1,
            // System 2, Hidden 4, Directory 8, Archive 16, so a read-only archived file gives 1 |
            // 16 = 17.
            int attr = 0;
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
            {
                attr |= 1;
            }
            if ((info.Attributes & FileAttributes.System) != 0)
            {
                attr |= 2;
            }
            if ((info.Attributes & FileAttributes.Hidden) != 0)
            {
                attr |= 4;
            }
            if ((info.Attributes & FileAttributes.Directory) != 0)
            {
                attr |= 8;
            }
            if ((info.Attributes & FileAttributes.Archive) != 0)
            {
                attr |= 16;
            }
            return attr;
        }

        public static DateTime FileDate(string path)
        {
            FileInfo info = new FileInfo(path);
            // Last write time in local time.
            return info.LastWriteTime;
        }

        public static long FileSize(string path)
        {
            FileInfo info = new FileInfo(path);
            // Size in bytes; FileInfo.Length throws FileNotFoundException when the file does not
            // exist.
            return info.Length;
        }

        /// <summary>
        /// Writes one line of the form {"key":value,...} to path and returns false if anything
        /// throws. The keys of vars give the names to save; each value comes from exec and, when
        /// exec has none, from vars.
        /// </summary>
        public static bool SaveData(string path, Dictionary<object, object> vars)
        {
            bool ret = true;
            try
            {
                StringBuilder strBuf = new StringBuilder("{");
                string str;
                string strVal;
                foreach (var k in vars.Keys)
                {
                    str = k.ToString();
                    // The default is turned into text before the interpreter is asked, so a null
                    // default makes ToString throw and SaveData returns false.
                    strVal = vars[str].ToString();
                    // A value held by the interpreter takes precedence over the default in vars,
                    // and whichever of the two is used decides whether the value is written as a
                    // quoted string.
                    var value = exec.GetValue(str);
                    if ((value ?? vars[str]) is string)
                    {
                        // Strings are written between double quotes, a quote inside doubled, so
                        // LoadData reads a value holding a quote, comma, colon or brace back whole.
                        strVal = strVal.Replace("\"", "\"\"");
                        value = value?.ToString().Replace("\"", "\"\"");
                        if (value == null)
                        {
                            // With the interpreter holding A"B for name and 5 for count, the
                            // output is {"name":"A""B","count":5,} followed by a newline.
                            strBuf.Append($"\"{str}\":\"{strVal}\",");
                        }
                        else
                        {
                            strBuf.Append($"\"{str}\":\"{value}\",");
                        }
                    }
                    else
                    {
                        if (value == null)
                        {
                            strBuf.Append($"\"{str}\":{strVal},");
                        }
                        else
                        {
                            strBuf.Append($"\"{str}\":{value},");
                        }
                    }
                }
                // The trailing comma after the last pair is left in place.
                strBuf.Append("}\n");
                File.WriteAllText(path, strBuf.ToString());
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads a file written by SaveData and stores each pair in exec through PutValue. It
        /// returns false for a missing file or on any exception; pairs read before the exception
        /// stay stored.
        /// </summary>
        public static bool LoadData(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            // The two patterns only check the end of the text, so TryParse makes the final
            // decision: "v12" matches intNumber but fails to parse and stays a string, and "1e5"
            // matches neither and stays a string.
            Regex intNumber = new Regex(@"(-)?\d+$");
            Regex floatNumber = new Regex(@"(-)?\d+\.\d+$");
            double d_val;
            int i_val;
            bool ret = true;
            try
            {
                string json = File.ReadAllText(path);
                // The body lies between the first "{" and the last "}"; it is split at the commas
                // outside quoted strings, so a brace or comma inside a stored value stays in it.
                string body = json.Substring(json.IndexOf('{') + 1, json.LastIndexOf('}') - json.IndexOf('{') - 1);
                // Each match is a run of quoted strings and characters other than commas and
                // quotes, so a doubled quote inside a value, as in "A""B", counts as two adjacent
                // quoted strings within the same match.
                string[] vars = Regex.Matches(body, "(\"[^\"]*\"|[^,\"])+").Cast<Match>().Select(m => m.Value).ToArray();
                string[] pair;
                string key;
                string val;
                foreach (string var in vars)
                {
                    // An empty entry ends the loop rather than being skipped.
                    if (var == "")
                    {
                        break;
                    }
                    // The key ends at the first ":", so a value that contains a colon, such as a
                    // time or a path, stays whole; a doubled quote in a string is one quote.
                    pair = var.Split(new char[] { ':' }, 2);
                    key = StripQuote(pair[0]);
                    // For "name":"A""B" the key becomes name and the value A"B; an entry with no
                    // colon leaves pair with one element, indexing pair[1] throws, and the method
                    // returns false.
                    val = StripQuote(pair[1]).Replace("\"\"", "\"");

                    // Integer is tried before floating point, so "-3" becomes the int -3 and "2.5"
                    // the double 2.5; the double parse follows the current culture.
                    if (intNumber.IsMatch(val) && Int32.TryParse(val, out i_val))
                    {
                        exec.PutValue(key, i_val);
                    }
                    else if (floatNumber.IsMatch(val) && Double.TryParse(val, out d_val))
                    {
                        exec.PutValue(key, d_val);
                    }
                    else
                    {
                        exec.PutValue(key, val);
                    }
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        public static void Copy(string src, string dest)
        {
            // Overwrites an existing destination file.
            File.Copy(src, dest, true);
        }

        public static bool RmDir(string dir)
        {
            // Deletes the directory with all its contents; any failure, including a missing
            // directory, returns false instead of throwing.
            bool ret = true;
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        public static string StripLF(string str)
        {
            if ((str == null) || (str.Length < 1))
            {
                return str;
            }
            // Only one trailing line feed is removed, so "a\r\n" becomes "a\r"; null and "" come
            // back as they are.
            if (str[str.Length - 1] == '\n')
            {
                return str.Substring(0, str.Length - 1);
            }
            return str;
        }

        public static string StripCRLF(string str)
        {
            if ((str == null) || (str.Length < 2))
            {
                return str;
            }
            // Removes a trailing "\r\n" only when both characters are present, so "a\n" is
            // returned unchanged.
            if ((str[str.Length - 2] == '\r') && (str[str.Length - 1] == '\n'))
            {
                return str.Substring(0, str.Length - 2);
            }
            return str;
        }

        public static string StripQuote(string str)
        {
            if ((str == "") || (str == null))
            {
                return str;
            }
            // Quotes are removed only when the same kind stands at both ends: "'x'" gives x while
            // "\"x'" is returned as it is; doubled quotes inside are not undone here.
            if ((str[0] == '\"') && (str[str.Length - 1] == '\"'))
            {
                return str.Substring(1, str.Length - 2);
            }
            if ((str[0] == '\'') && (str[str.Length - 1] == '\''))
            {
                return str.Substring(1, str.Length - 2);
            }
            return str;
        }

        public static string AddQuote(string str, string quote, bool convert)
        {
            if (convert)
            {
                // With convert set, every quote inside is doubled before wrapping:
                // AddQuote("it's", "'", true) gives "'it''s'".
                str = str.Replace(quote, quote + quote);
            }
            return quote + str + quote;
        }

        /// <summary>
        /// Pass-through to Interpreter.IntRange with the same two bounds.
        /// </summary>
        public static Interpreter.IntRange Range(int start, int end)
        {
            return new Interpreter.IntRange(start, end);
        }

        public static object CreateInstance(Assembly asm, string typeName)
        {
            // asm.GetType returns null for an unknown name, and Activator.CreateInstance then
            // throws; the type also needs a public parameterless constructor.
            Type t = asm.GetType(typeName);
            object obj = Activator.CreateInstance(t);
            return obj;
        }

        public static int Shift(int value, int num, int option)
        {
            // Option 0 shifts left, 1 shifts right filling with zeros by going through uint, and 2
            // shifts right keeping the sign; any other option returns value unchanged. Shift(-8,
            // 1, 1) gives 2147483644 and Shift(-8, 1, 2) gives -4. C# uses only the low five bits
            // of num, so Shift(1, 33, 0) gives 2.
            uint v = (uint)value;
            switch (option)
            {
                case 0: // <<
                    return value << num;
                case 1: //>>>
                    return (int)(v >> num);
                case 2: // >> 
                    return value >> num;
            }
            return value;
        }

        /// <summary>
        /// Starts the program at path through the shell and opens a pipe for talking to it; the
        /// static child and pipe fields keep both for SendToForm and ReceiveFromForm.
        /// </summary>
        public static void ShowForm(string path)
        {
            string name = Path.GetFileName(path);
            // The name is the file name up to its first dot, so "input.form.exe" gives "input"; a
            // file name without a dot makes IndexOf return -1 and Substring throw.
            name = name.Substring(0, name.IndexOf('.'));
            child = new Process();
            child.StartInfo.FileName = path;
            child.StartInfo.Arguments = name;
            child.StartInfo.UseShellExecute = true;
            child.Start();
            // The child receives the same name as its only argument that the pipe is created
            // under, and the pipe is opened after the child has been started, for both reading and
            // writing.
            pipe = new NamedPipe(name, PipeDirection.InOut, false);
        }

        public static string ReceiveFromForm(bool keep)
        {
            // Reads up to 1024 units from the pipe and then blocks until the child process exits,
            // whether or not keep is set.
            string buf = pipe.ReceiveFromClient(1024);
            child.WaitForExit();
            if (!keep)
            {
                // With keep false the pipe is closed, so a later SendToForm or ReceiveFromForm
                // needs a new ShowForm first.
                pipe.Close();
            }
            return buf;
        }

        public static void SendToForm(string text, bool keep)
        {
            // Pass keep true to send and then receive on the same connection; with keep false the
            // pipe is closed straight after the send.
            pipe.SendToClient(text);
            if (!keep)
            {
                pipe.Close();
            }
        }

        public static void SendToClipboard(string text)
        {
            // The Windows Forms clipboard requires a single-threaded apartment thread, and SetText
            // throws for a null or empty string.
            Clipboard.SetText(text);
        }

        public static string ReceiveFromClipboard()
        {
            // Returns "" when the clipboard holds no text, so an empty clipboard and empty text
            // look the same.
            if (!Clipboard.ContainsText())
            {
                return "";
            }
            string str = Clipboard.GetText();
            return str;
        }

        public static void TrashBox(string path)
        {
            // Moves the file to the recycle bin instead of deleting it outright; a dialog appears
            // only if the operation fails.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        public static List<object>ToList(object[] array)
        {
            // Returns a new list copied from the array; a null array throws ArgumentNullException.
            List<object> list = new List<object>(array);
            return list;
        }

        /// <summary>
        /// One entry of the $Queue queue: an event name with its parameter array; the parameterless
        /// constructor gives an empty name and null parameters.
        /// </summary>
        public class QueueItem
        {
            public string name;
            public object[] prm;

            public QueueItem(string eventName, object[] parameters)
            {
                name = eventName;
                prm = parameters;
            }

            public QueueItem()
            {
                name = "";
                prm = null;
            }
        }
    }
}
