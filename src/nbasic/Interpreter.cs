/*
 * Runs a compiled intermediate-language program one Instruction at a time over an object
 * accumulator stack. execute is the fetch-and-dispatch loop: it reads il[IP], hands each opcode to
 * a c* helper or to a Branch test, and advances IP unless a jump set the branch flag. Helpers pop
 * their operands, push results and return OK or ERROR, setting FatalErrorMessage on failure.
 * Per-instance state is the accumulator, the called return-address stack, the list of local scopes
 * (innermost last) and the running Try records, while the static global symbol table is shared by
 * every instance. Invoke, Interrupt, DoEvents, locked blocks, parallel threads and HTTP callbacks
 * reenter execute with a break opcode that ends the nested run at its own RET, LEAVE or SYSCALL,
 * and calls outside the script go through reflection into .NET types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Net;
using System.Data;

using Microsoft.VisualBasic.CompilerServices;

namespace nbasic
{
    /// <summary>
    /// Intermediate language interpreter
    /// </summary>
    public class Interpreter
    {
        /// <summary>
        /// Local exception class
        /// </summary>
        [Serializable]
        public class LocalException
        {
            /// <summary>
            /// Source line of the failing statement, taken from the instruction's lineNo by THROW;
            /// -1 when no line is known.
            /// </summary>
            public int lineNo;

            /// <summary>
            /// Free-form payload: set by the object constructor, and by THROW when its operand is
            /// neither an int, a string nor a LocalException.
            /// </summary>
            public object Info { get; set; }
            /// <summary>
            /// Numeric error code; it stays -1 unless the int constructor set it.
            /// </summary>
            public int code { get; set; }
            public string Message { get; set; }

            /// <summary>
            /// Constructor of LocalException
            /// </summary>
            /// <param name="msg">Message</param>
            /// <param name="lineNo">Source line number</param>
            public LocalException(string msg, int lineNo = -1)
            {
                // Message form: Info stays null and code stays -1, so a handler can tell it apart
                // from a coded exception by code == -1.
                Info = null;
                this.lineNo = lineNo;
                code = -1;
                Message = msg;
            }

            /// <summary>
            /// Constructor of LocalException
            /// </summary>
            /// <param name="code">Exception code</param>
            /// <param name="lineNo">Source line number</param>
            public LocalException(int code, int lineNo = -1)
            {
                // Code form: Message is the empty string rather than null, so code is the only
                // field that carries the error.
                Info = null;
                this.lineNo = lineNo;
                this.code = code;
                Message = "";
            }

            /// <summary>
            /// Constructor of LocalException
            /// </summary>
            /// <param name="info">Detailed infomation object</param>
            /// <param name="lineNo">Source line number</param>
            public LocalException(object info = null, int lineNo = -1)
            {
                // A call with no arguments can bind only here, since the other two constructors
                // need their first argument; code is -1 and Message empty.
                Info = info;
                this.lineNo = lineNo;
                code = -1;
                Message = "";
            }
        }

        /// <summary>
        /// Inclusive integer range used by the ENUM opcodes. The cursor i belongs to the range
        /// object, not to the enumerator, so every GetEnumerator call continues where the previous
        /// one stopped; ENUM_NEXT builds a fresh enumerator for each step and takes one value, and
        /// this shared cursor is what carries the loop forward. For example IntRange(1, 3) hands
        /// out 1, then 2, then 3 over three ENUM_NEXT steps, after which further steps find nothing
        /// until Reset.
        /// </summary>
        public class IntRange : IEnumerable
        {
            int start;
            int end;
            /// <summary>
            /// Next value to hand out: start after construction or Reset, end + 1 once the range is
            /// used up.
            /// </summary>
            int i;

            public IntRange(int start, int end)
            {
                this.start = start;
                this.end = end;
                this.i = start;
            }

            /// <summary>
            /// Puts the cursor back at start so enumeration begins again with the first value;
            /// ENUM_RESET calls this.
            /// </summary>
            public void Reset()
            {
                i = start;
            }

            public IEnumerator GetEnumerator()
            {
                // i is advanced before the yield, so the step is recorded in the object even when
                // the caller takes one value and drops the enumerator. With start 5 and end 5 the
                // loop yields 5 once and leaves i at 6; with start greater than end it yields
                // nothing.
                while (i <= end)
                {
                    i += 1;
                    yield return i - 1;
                }
            }
        }

        /// <summary>
        /// OpCode NOP
        /// </summary>
        public const byte NOP = 0;

        /// <summary>
        /// OpCode ADD
        /// </summary>
        public const byte ADD = 88;

        /// <summary>
        /// OpCode SUB
        /// </summary>
        public const byte SUB = 89;

        /// <summary>
        /// OpCode MULT
        /// </summary>
        public const byte MUL = 90;

        /// <summary>
        /// OpCode DIV
        /// </summary>
        public const byte DIV = 91;

        /// <summary>
        /// OpCode REM
        /// </summary>
        public const byte REM = 93;

        /// <summary>
        /// OpCode AND
        /// </summary>
        public const byte AND = 95;

        /// <summary>
        /// OpCode OR
        /// </summary>
        public const byte OR = 96;

        /// <summary>
        /// OpCode XOR
        /// </summary>
        public const byte XOR = 97;

        /// <summary>
        /// Unary opcodes: NEG pops one number and pushes its negation with the same type; NOT maps
        /// a bool to its negation and an int to a bool.
        /// </summary>
        public const byte NEG = 101; // Calc - (1 operand)
        public const byte NOT = 102; // Calc ~  (1 operand)

        /// <summary>
        /// CMP's single operand is one of the CMP_* codes below; cCmp pops two values and pushes a
        /// bool.
        /// </summary>
        public const byte CMP = 98; // Compare

        /// <summary>
        /// OpCode Load Constant
        /// </summary>
        public const byte LDC = 22; // Load const

        /// <summary>
        /// OpCode Load Local Variable
        /// </summary>
        public const byte LDL = 17; // Load local

        /// <summary>
        /// OpCode Load Global Variable
        /// </summary>
        public const byte LDS = 126; // Load global

        /// <summary>
        /// OpCode Set Global variable
        /// </summary>
        public const byte SETS = 120; // Load setvar Global

        /// <summary>
        /// OpCode Set Local Variable
        /// </summary>
        public const byte SETL = 121; // setvar local

        /// <summary>
        /// OpCode Store Local Variable
        /// </summary>
        public const byte STL = 19; // Store local

        /// <summary>
        /// OpCode Store Global Variable
        /// </summary>
        public const byte STS = 125; // Store global

        /// <summary>
        /// OpCode Store Local Block Variable
        /// </summary>
        public const byte STB = 18; // Store local block


        /// <summary>
        /// OpCode Peek Global
        /// </summary>
        public const byte PEEKS = 117; // Peek global

        /// <summary>
        /// OpCode Peek Local
        /// </summary>
        public const byte PEEKL = 116; // Peek local

        /// <summary>
        /// OpCode emptyness check
        /// </summary>
        public const byte EMPTY = 115; // empty check

        /// <summary>
        /// Swaps the two topmost accumulator values, so both must be present.
        /// </summary>
        public const byte XCHG = 25; // xchg  Exchange the element of stack top

        /// <summary>
        /// Unconditional jump to the address in operand[0]; nothing is popped.
        /// </summary>
        public const byte BR = 43; // goto

        /// <summary>
        /// OpCode Branch if stack top is true
        /// </summary>
        public const byte BTR = 53; // goto when true

        /// <summary>
        /// OpCode Branch if stack top is false
        /// </summary>
        public const byte BFA = 50; // goto when false

        /// <summary>
        /// OpCode Branch to the address of a global symbol
        /// </summary>
        public const byte BRR = 44; // goto address of global symbol

        /// <summary>
        /// Conditional jumps: Branch pops the compared values and, when the test holds, returns
        /// operand[0] as the next IP; when it fails, execution falls through to the next
        /// instruction.
        /// </summary>
        public const byte BEQ = 46; // goto when EQ

        public const byte BNE = 51; // goto when NOT EQ

        public const byte BLT = 63; // goto when LT

        public const byte BGT = 61; // goto when GT

        public const byte BLE = 54; // goto when LE

        public const byte BGE = 47; // goto when GE

        /// <summary>
        /// CALL names a global FUNCTION or SUB whose info describes a .NET target, or a type and
        /// method pair used directly; see cCall and doMethod.
        /// </summary>
        public const byte CALL = 40; // call method

        /// <summary>
        /// OpCode Branch to subroutine
        /// </summary>
        public const byte BRS = 41; // call subroutine

        /// <summary>
        /// Takes the return address from the called stack; in a nested run whose break code is RET,
        /// the run's own RET is not executed (see execute).
        /// </summary>
        public const byte RET = 42; // return

        /// <summary>
        /// A null operand empties the accumulator; a count pops at most that many values.
        /// </summary>
        public const byte CLS = 64; // clear(1 operand), 0: all, 1=count

        /// <summary>
        /// THROW operands: [0] the code, message, LocalException or payload, and optionally [1] the
        /// catch address, where -1 means the innermost Try running in a caller.
        /// </summary>
        public const byte THROW = 122; // throw exception

        /// <summary>
        /// local variable scope enter
        /// </summary>
        public const byte ENTER = 123; // local variable scope enter

        /// <summary>
        /// local variable scope leave
        /// </summary>
        public const byte LEAVE = 124; // local variable scope leave

        /// <summary>
        /// GSYM and LSYM declare a named variable in the global table or in the innermost local
        /// scope; redeclaring a name in the same table fails.
        /// </summary>
        public const byte GSYM = 240; // make global symbol table

        public const byte LSYM = 241; // make local symbol table

        /// <summary>
        /// SHELL runs an external program: a ProcessStartInfo operand captures output and exit
        /// code, a string operand is started through the shell without capture.
        /// </summary>
        public const byte SHELL = 248; // Execute shell

        /// <summary>
        /// Invoke(2 operands)
        /// </summary>
        public const byte INVOKE = 249; // Invoke(2 operands)

        /// <summary>
        /// ENUM, SYSCALL, COLL and CONVERT each carry a function code in operand[0] that selects
        /// the sub-operation (ENUM_*, SYSCALL_*, COLL_LIST or COLL_HASH, and 0 to 6 for CONVERT).
        /// </summary>
        public const byte ENUM = 250; // Enumerator

        public const byte SYSCALL = 246; // Call system function(1 operand)

        public const byte COLL = 247; // Collection

        public const byte CONVERT = 119; // Convert (1 operand - type)

        /// <summary>
        /// GETOBJ and SETOBJ read and write a member of a script-class object (ClassClass) by the
        /// name in operand[0].
        /// </summary>
        public const byte GETOBJ = 23; // Get Operator(1 operand - name)

        public const byte SETOBJ = 24; // Set Operator(1 operand - name)

        /// <summary>
        /// INVOKE_* values, given in INVOKE's operand[4], select the reflection BindingFlags in
        /// cInvoke; a missing or unknown value means InvokeMethod.
        /// </summary>
        public const int INVOKE_METHOD = 0; // Invoke Method

        public const int INVOKE_GET_PROP = 1; // Invoke Get Property

        public const int INVOKE_SET_PROP = 2; // Invoke Set Property

        public const int INVOKE_GET_FIELD = 3; // Invoke Get Field

        public const int INVOKE_NEW = 4; // New object

        /// <summary>
        /// ENUM_NEXT pushes the next element or null at the end, ENUM_RESET rewinds, ENUM_RANGE
        /// turns two ints into an IntRange.
        /// </summary>
        public const int ENUM_NEXT = 1; // Get Next element

        public const int ENUM_RESET = 2; // Reset

        public const int ENUM_RANGE = 3; // Range

        /// <summary>
        /// COLL function codes in operand[0]: which kind of collection the operation works on.
        /// </summary>
        public const int COLL_LIST = 1;

        public const int COLL_HASH = 2;

        /// <summary>
        /// COLL operation codes in operand[1]; the numbering skips 7, 8 and 11 to 19.
        /// </summary>
        public const int COLL_GET = 0;

        public const int COLL_KEYS = 1;

        public const int COLL_SET = 2;

        public const int COLL_LENGTH = 3;

        public const int COLL_CONTAINS = 4;

        public const int COLL_ADD = 5;

        public const int COLL_ADD_RANGE = 6;

        public const int COLL_REMOVE = 9;

        public const int COLL_CLEAR = 10;

        public const int COLL_NEW = 20;

        /// <summary>
        /// SYSCALL function codes in operand[0]; UNLOCK is handled exactly like NOP, and a LOCK
        /// block releases its own monitor when its body ends.
        /// </summary>
        public const int SYSCALL_NOP = 0; // Do nothing

        public const int SYSCALL_EXISTS_GLOBAL = 1; // Global variable check

        public const int SYSCALL_EXISTS_LOCAL = 2; // Local variable check

        public const int SYSCALL_ISNULL = 3; // Null check

        public const int SYSCALL_CALL_ANONYMOUS = 4; // Anonymous Sub check

        public const int SYSCALL_PARALLEL = 5; // Parallel execution

        public const int SYSCALL_LOCK = 6; // Lock

        public const int SYSCALL_UNLOCK = 7; // Unlock

        public const int SYSCALL_QUERY = 8; // DB Query

        public const int SYSCALL_EXEC_NONQUERY = 9; // DB Execute for Non-query command

        public const int SYSCALL_EXEC_VBS = 10; // Execute VBScript

        public const int SYSCALL_EXEC_PERL = 11; // Execute Perl script

        public const int SYSCALL_EXEC_RUBY = 12; // Execute Ruby script

        public const int SYSCALL_EXEC_PYTHON = 13; // Execute Python script

        public const int SYSCALL_EXEC_NODEJS = 14; // Execute Node.js script

        /// <summary>
        /// TRY's operand[1] is the catch address; the record it pushes also notes the scope, call
        /// and stack depths for unwinding.
        /// </summary>
        public const int SYSCALL_TRY = 15; // Try begins (operand: catch address)

        /// <summary>
        /// Comparison codes for CMP; Branch names its tests with strings instead.
        /// </summary>
        public const int CMP_EQ = 0; // Equal

        public const int CMP_NE = 1; // Not Equal

        public const int CMP_LT = 2; // Less Than

        public const int CMP_LE = 3; // Less or Equal

        public const int CMP_GT = 4; // Greater Than

        public const int CMP_GE = 5; // Greater or Equal

        /// <summary>
        /// Break code meaning "run to the end": execute then stops only at the end of the code, on
        /// an error, on a THROW with no handler or on debugger exit, and takes no monitor from
        /// forSyncStock. None of the opcodes declared here is 255.
        /// </summary>
        public static byte NoBreak = 255;

        /// <summary>
        /// Returned by containsSymbolDef for a global hit; local hits return the scope index, so
        /// the two stay distinct while fewer than 4096 scopes are open.
        /// </summary>
        public const int FOUND_GLOBAL = 4096;

        /// <summary>
        /// Return code for processing error
        /// </summary>
        public const int ERROR = 9;

        /// <summary>
        /// Normal return code
        /// </summary>
        public const int OK = 0;

        /// <summary>
        /// Return code for debugger(EXIT)
        /// </summary>
        public const int DEBUG_EXIT = 100;

        /// <summary>
        /// The stage name of the first element of the log message
        /// </summary>
        public const string StageName = "Execution";

        private LogClass logger; // Log recorder (class)

        private IL il; // Intermediate Language

        /// <summary>
        /// Accumulator shared by every run of this instance, nested ones included; Interrupt saves
        /// and restores it around its run, while other nested runs leave their results on it.
        /// </summary>
        private Stack<object> stack; // Accumulator stack

        /// <summary>
        /// Return addresses pushed by CALL, BRS, script-class INVOKE and anonymous calls and popped
        /// by RET; Try records note its depth so a caught THROW can drop frames.
        /// </summary>
        private Stack<int> called; // Stack the callee address

        /// <summary>
        /// Global symbol table
        /// </summary>
        public static SymbolTable global;

        /// <summary>
        /// Local scopes with the innermost last: ENTER (and LSYM when none exists) adds one, LEAVE
        /// and unwindToHandler remove them, and name lookups walk from the end toward index 0.
        /// </summary>
        private List<SymbolTable> local; // Local symbol table

        /// <summary>
        /// Collected lazily by the first INVOKE from the NAMESPACE globals present then, and handed
        /// to the debugger on every notification.
        /// </summary>
        private Dictionary<string, SymbolDef> refs; // Global variable (reference)

        /// <summary>
        /// Limit checked after every instruction; the run ends with IP001 when the accumulator
        /// count equals it.
        /// </summary>
        private int stackSize; // Stack size to detect stack overflow

        /// <summary>
        /// Exception object
        /// </summary>
        public LocalException exception = null;

        /// <summary>
        /// The Try blocks running: {catch address, scopes, calls, stack depth} when each began
        /// </summary>
        private Stack<int[]> tryHandlers = new Stack<int[]>();

        /// <summary>
        /// Debugger object
        /// </summary>
        public ILDebugger debug = null;

        /// <summary>
        /// Exit flag of debugger
        /// </summary>
        public bool ExitFlag { get; set; }

        /// <summary>
        /// StepMode of debugger
        /// </summary>
        public ILDebugger.StepMode stepMode = ILDebugger.StepMode.NONE;

        /// <summary>
        /// Reference symbol linear List (as given from compiler)
        /// </summary>
        public List<RefSymbol> symbolList;

        /// <summary>
        /// Message string in case fatal error
        /// </summary>
        public string FatalErrorMessage { get; set; }

        /// <summary>
        /// .NET stack trace of the last exception caught by execute.
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Static monitors shared by all instances: forSync0 is the base monitor that top-level
        /// runs hold per instruction, forSync1 to forSync7 stock each instance's forSyncStock for
        /// nested runs.
        /// </summary>
        private static object forSync0 = new object();

        private static object forSync1 = new object();

        private static object forSync2 = new object();

        private static object forSync3 = new object();

        private static object forSync4 = new object();

        private static object forSync5 = new object();

        private static object forSync6 = new object();

        private static object forSync7 = new object();

        /// <summary>
        /// Stack of monitors whose top is entered around each instruction; a nested run pushes its
        /// own, so the outer monitor stays held while the nested instructions lock another. Since
        /// the monitors are static and every instance stocks the same ones, runs of different
        /// instances at the same nesting depth share a monitor and their instructions take turns.
        /// </summary>
        public Stack<object> forSync = null;

        /// <summary>
        /// Monitor held by Interrupt for its whole run; every constructor assigns a new object to
        /// this static field.
        /// </summary>
        private static object forInt = null; // lock object for interrupt

        /// <summary>
        /// This instance's pool of nested-run monitors; execute pops one at the start of a nested
        /// run and pushes it back in its finally block.
        /// </summary>
        private Stack<object> forSyncStock = null;

        /// <summary>
        /// Static monitors for SYSCALL_LOCK blocks; every instance stocks all eight in the same
        /// order, so the first LOCK block of each instance uses forLock7 and such blocks in
        /// different instances exclude each other.
        /// </summary>
        private static object forLock0 = new object();

        private static object forLock1 = new object();

        private static object forLock2 = new object();

        private static object forLock3 = new object();

        private static object forLock4 = new object();

        private static object forLock5 = new object();

        private static object forLock6 = new object();

        private static object forLock7 = new object();

        /// <summary>
        /// Pool of lock monitors for this instance; getLockObject pops and releaseLockObject pushes
        /// back.
        /// </summary>
        private Stack<object> forLockStock = null;

        /// <summary>
        /// HTTP server and client wrappers, created by the Initialize methods.
        /// </summary>
        HttpListenerClass httpServer = null;
        HttpClientClass httpClient = null;
        /// <summary>
        /// IL addresses of the script routines that handle server requests and client responses; -1
        /// until initialized.
        /// </summary>
        int httpEntry = -1;
        int httpClientEntry = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ilist">Intermediate language</param>
        /// <param name="stackSize">Max stack depth</param>
        /// <param name="log">LogClass object</param>
        public Interpreter(IL ilist, int stackSize, LogClass log)
        {
            this.il = ilist;
            this.stack = new Stack<object>();
            this.called = new Stack<int>();
            // global is static, so only the first interpreter creates it; later instances,
            // including those kept for parallel runs, read and write the same table.
            if (global == null)
            {
                global = new SymbolTable();
            }
            this.local = new List<SymbolTable>();
            this.stackSize = stackSize;
            this.logger = log;
            // refs starts null so the first INVOKE builds it from the globals present then.
            this.refs = null;
            this.exception = null;
            this.debug = null;
            this.stepMode = ILDebugger.StepMode.NONE;
            ExitFlag = false;
            // forSync0 sits at the bottom of forSync for the instance's lifetime; top-level runs
            // neither push nor pop it.
            forSync = new Stack<Object>();
            forSync.Push(forSync0);
            forInt = new object();
            this.symbolList = il.symbolList;

            // forSync7 is pushed last, so the first nested run takes it and the pool is empty
            // after seven nested runs.
            this.forSyncStock = new Stack<object>();
            this.forSyncStock.Push(forSync1);
            this.forSyncStock.Push(forSync2);
            this.forSyncStock.Push(forSync3);
            this.forSyncStock.Push(forSync4);
            this.forSyncStock.Push(forSync5);
            this.forSyncStock.Push(forSync6);
            this.forSyncStock.Push(forSync7);

            // Eight lock monitors, forLock7 handed out first.
            this.forLockStock = new Stack<object>();
            this.forLockStock.Push(forLock0);
            this.forLockStock.Push(forLock1);
            this.forLockStock.Push(forLock2);
            this.forLockStock.Push(forLock3);
            this.forLockStock.Push(forLock4);
            this.forLockStock.Push(forLock5);
            this.forLockStock.Push(forLock6);
            this.forLockStock.Push(forLock7);

        }

        /// <summary>
        /// Initialize HTTP-Server
        /// </summary>
        public int InitializeHttpServer(object[] prefixes, Dictionary<object, object> routeMap, int address)
        {

            // Keys and values are converted to strings; two keys whose ToString is equal make Add
            // throw ArgumentException.
            Dictionary<string, string> rm = new Dictionary<string, string>();
            foreach (object key in routeMap.Keys)
            {
                rm.Add(key.ToString(), routeMap[key].ToString());
            }

            string[] pfxs = new string[prefixes.Length];
            for (int i = 0; i < prefixes.Length; i++)
               pfxs[i] = prefixes[i].ToString();
            // HttpResponse is the callback the listener uses to build each reply.
            this.httpServer = new HttpListenerClass(pfxs, rm, HttpResponse);
            // The entry address is stored before Start, so a request arriving right after Start
            // finds it set.
            httpEntry = address;
            this.httpServer.Start();

            // The result is the constant 1; doMethod pushes it as the script-visible return value.
            return 1;
        }

        /// <summary>
        /// Builds a reply by calling the script function at httpEntry with the route and the
        /// request, the request on top of the stack. It runs on this interpreter's own stack and
        /// scopes through Invoke, and a non-string result, including the null Invoke returns after
        /// a failed run, is answered with a fixed error page.
        /// </summary>
        private string HttpResponse(string route, HttpListenerRequest request)
        {

            List<object> prm = new List<object>();
            prm.Add(route);
            prm.Add(request);
            object ret = Invoke(httpEntry, false, prm);

            if (ret is string)
            {
                return (string)ret;
            }
            else
            {
                return "<html><body><h1>Fatal error (Interpreter.HttpResponse)</h1></body></html>";
            }
        }

        /// <summary>
        /// Stores the IL address of the subroutine that ReceiveHttpClient runs and creates the
        /// client; returns 1.
        /// </summary>
        public int InitializeHttpClient(int address)
        {
            httpClientEntry = address;
            this.httpClient = new HttpClientClass();
            return 1;
        }

        /// <summary>
        /// Runs the handler subroutine with the received text as its single argument; as a
        /// subroutine, nothing is popped afterwards.
        /// </summary>
        private void ReceiveHttpClient(string text)
        {
            List<object> prm = new List<object>();
            prm.Add(text);
            Invoke(httpClientEntry, true, prm); // invoke subroutine
        }

        /// <summary>
        /// Starts a GET with ReceiveHttpClient as the callback and blocks on the returned task; the
        /// result is 1 whatever the response.
        /// </summary>
        public int GetHttpClient(string url)
        {
            var t = httpClient.Get(url, ReceiveHttpClient);
            t.Wait();
            return 1;
        }

        /// <summary>
        /// Same as GetHttpClient for a POST carrying data.
        /// </summary>
        public int PostHttpClient(string url, string data)
        {
            var t = httpClient.Post(url, data, ReceiveHttpClient);
            t.Wait();
            return 1;
        }

        /// <summary>
        /// SystemCore.Score (Singleton instance of IL class)
        /// </summary>
        public SystemCore Score { get { return IL.score; } }

        /// <summary>
        /// Attaches a debugger that execute notifies at the start, at breakpoints and on steps, and
        /// prints a banner with Score's VERSION item in green before restoring gray.
        /// </summary>
        public void enableDebug(string srcfile = "")
        {
            this.debug = new ILDebugger(this, il, logger, srcfile);
            SystemCore.TextColor((int)ConsoleColor.Green, (int)ConsoleColor.Black);
            System.Console.WriteLine("nbasic Version {0},  Debug mode enabled.", Score.getItem("VERSION"));
            SystemCore.TextColor((int)ConsoleColor.Gray, (int)ConsoleColor.Black);
        }

        /// <summary>
        /// Main loop. It runs from entryPoint until the code ends (OK), an instruction of type
        /// breakCode is reached at this run's own level (OK, that instruction not executed), a
        /// helper fails (ERROR), a THROW finds no handler (its code) or the debugger sets ExitFlag
        /// (DEBUG_EXIT); .NET exceptions from any instruction are caught and turned into ERROR.
        /// lastAddr receives the IP where it stopped, which SYSCALL_LOCK uses to resume after its
        /// body.
        /// </summary>
        public int execute(int entryPoint, byte breakCode, out int lastAddr)
        {
            // The monitor actually entered for the current instruction, kept so the finally block
            // exits that same object.
            object csyncObj = null;
            int IP = entryPoint; // Initial ip value
            bool branch = false; // flag of branch
            object o0, o1, o2; // Working objects
            Factor factor; // Working Factor
            int rc = 0; // return code of execute()
            // Depths at entry, so a RET or LEAVE break code ends only this run. For example Invoke
            // starts with called.Count 0: a BRS inside the routine pushes a return address, so
            // that callee's RET runs at count 1 and is executed normally, while the routine's own
            // RET at count 0 ends the run. LEAVE ends the run when local.Count is level + 1, the
            // scope the body's own ENTER opened.
            int depth = called.Count, level = local.Count; // call and scope depth at the start

            // An empty program is reported as IP003 before any monitor is taken.
            if (il.Count() == 0)
            {
                logger.error(0, StageName, "IP003", "");
                FatalErrorMessage = string.Format("{0:0####}: IP003: {1}", IP,
                    logger.getMessage("IP003"));
                lastAddr = IP;
                return ERROR;
            }

            // The debugger is told about the start and may change IP through the ref argument.
            if (this.debug != null)
                this.debug.notifyIP(ILDebugger.NotifyMode.BEGIN, ref IP,
                    this.called, this.stack, global, local, refs);

            Instruction inst = null;
            object forLock = null;
            // Every nested run with a break code takes one of seven monitors from forSyncStock and
            // pushes it on forSync until it ends, so at most seven nested runs can be active at
            // once; the eighth fails with IP025.
            if (breakCode != NoBreak)
            {
                if (forSyncStock.Count > 0)
                {
                    // The popped monitor goes on top of forSync, so this run's instructions lock
                    // it; the outer finally block returns it to the pool.
                    forLock = forSyncStock.Pop();
                    forSync.Push(forLock);
                }
                else
                {
                    logger.error(0, StageName, "IP025", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP025: {1}", IP,
                            logger.getMessage("IP025"));
                    lastAddr = IP;
                    return ERROR;
                }
            }

            try
            {
                while (true)
                {
                    // Jumps to addresses outside the program, such as -1, end the run here with
                    // IP019.
                    if (IP >= 0 && IP < il.Count())
                    {
                        inst = il[IP];
                    }
                    else
                    {
                        logger.error(IP, StageName, "IP019", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP019: {1}", IP,
                            logger.getMessage("IP019"));
                        lastAddr = IP;
                        return ERROR;
                    }

                    if (inst == null)
                    {
                        logger.error(0, StageName, "IP004", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP004: {1}", IP,
                           logger.getMessage("IP004"));
                        lastAddr = IP;
                        return ERROR;
                    }

                    // The break code is tested before the instruction runs, so the end-mark
                    // instruction itself is never executed; a nested run started by Invoke with
                    // RET stops at the callee's RET and leaves the call stack untouched. A RET or
                    // LEAVE ends the run only at its own level, not in a built-in or inner body.
                    if (breakCode != NoBreak && inst.code == breakCode
                        && (breakCode != RET || called.Count == depth)
                        && (breakCode != LEAVE || local.Count == level + 1))
                    {
                        // A successful break returns 0 with lastAddr on the break instruction
                        // itself.
                        lastAddr = IP;
                        return 0;
                    }

                    bool taken = false;
                    try
                    {
                        // With the ref flag the finally block exits the monitor only if it was
                        // acquired; while an instruction starts a nested run, this monitor stays
                        // held and the nested run locks the one it pushed.
                        Monitor.Enter(csyncObj = forSync.Peek(), ref taken);

                        // Every executed instruction is logged with its address.
                        logger.info(IP, StageName, inst.ToString());

                        switch (inst.code)
                        {
                            // Concatenation wins over arithmetic: if either side is a string both
                            // are turned into text, so "n=" + 5 gives "n=5" and 5 + "1" gives
                            // "51"; two numbers go to arithOpr.
                            case ADD:
                                {
                                    // The right operand was pushed last, so it is popped first.
                                    o1 = stack.Pop(); // Get Right operand
                                    o0 = stack.Pop(); // Get Left operand
                                    if (o0 is string || o1 is string) // If either operand is string type
                                    {
                                        o1 = o0.ToString() + o1.ToString(); // Concat both
                                    }
                                    else
                                    {
                                        // Int with int stays int; a double on either side makes
                                        // the result a double.
                                        o1 = arithOpr(o0, o1, ADD, IP);
                                    }
                                    stack.Push(o1); // Push the result onto the stack
                                    break;
                                }
                            case SUB:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = arithOpr(o0, o1, SUB, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            case MUL:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = arithOpr(o0, o1, MUL, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            case DIV:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = arithOpr(o0, o1, DIV, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            case REM:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = arithOpr(o0, o1, REM, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            // An int is negated as an int and a double as a double, keeping the
                            // operand's type.
                            case NEG:
                                {
                                    o1 = stack.Pop();
                                    if (o1 is int)
                                    {
                                        int n = (int)o1;
                                        stack.Push(0 - n);
                                    }
                                    else if (o1 is double)
                                    {
                                        double d = (double)o1;
                                        stack.Push(0.0 - d);
                                    }
                                    break;
                                }
                            // Both operands are already evaluated, so AND and OR do not
                            // short-circuit here; logicalOpr accepts two ints (bitwise) or two
                            // bools.
                            case AND:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = logicalOpr(o0, o1, AND, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            case OR:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = logicalOpr(o0, o1, OR, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            case XOR:
                                {
                                    o1 = stack.Pop();
                                    o0 = stack.Pop();
                                    o1 = logicalOpr(o0, o1, XOR, IP);
                                    stack.Push(o1);
                                    break;
                                }
                            // NOT is logical, not bitwise, on ints: NOT 0 gives true and NOT 5
                            // gives false; values other than bools and ints are pushed back
                            // unchanged.
                            case NOT:
                                {
                                    o0 = stack.Pop();
                                    if (o0 is bool)
                                    {
                                        bool b = (bool)o0;
                                        stack.Push(!b);
                                    }
                                    else if (o0 is int)
                                    {
                                        int n = (int)o0;
                                        stack.Push(n == 0);
                                    }
                                    else
                                    {
                                        stack.Push(o0);
                                    }
                                    break;
                                }
                            case CMP:
                                {
                                    if (cCmp(inst.operand, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // A Factor operand is unwrapped to its value; any other operand is
                            // pushed as it is.
                            case LDC:
                                {
                                    if (inst.operand[0] is Factor)
                                    {
                                        factor = (Factor)inst.operand[0];
                                        stack.Push(factor.value);
                                    }
                                    else
                                    {
                                        o2 = inst.operand[0];
                                        stack.Push(o2);
                                    }
                                    break;
                                }
                            // LDL looks the name up in the local scopes from innermost outward and
                            // then in the globals.
                            case LDL:
                                {
                                    if (cLDL(inst.operand, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // LDS looks only in the global table.
                            case LDS:
                                {
                                    if (cLDS(inst.operand, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // SETS and SETL replace the value on top of the stack instead of
                            // storing into a variable; see cSETS and cSETL.
                            case SETS:
                                {
                                    if (cSETS(inst.operand) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case SETL:
                                {
                                    if (cSETL(inst.operand) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // STL pops the value into an existing variable or creates one in the
                            // innermost scope; STS stores into a global; STB declares a fresh
                            // variable in the innermost scope.
                            case STL:
                                {
                                    if (cSTL(inst, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case STS:
                                {
                                    if (cSTS(inst, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case STB:
                                {
                                    if (cSTB(inst, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // PEEKS and PEEKL store like STS and STL but leave the value on the
                            // stack for the next instruction.
                            case PEEKS:
                                {
                                    if (cSTS(inst, IP, true) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case PEEKL:
                                {
                                    if (cSTL(inst, IP, true) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }

                            // Pushes true when the accumulator holds fewer than operand[0] values:
                            // with operand 2 and one value on the stack the result is true.
                            // Without an operand the count is 0 and the result is false.
                            case EMPTY: // empty check
                                {
                                    int count = 0;
                                    if (inst.operand != null && inst.operand.Length > 0)
                                    {
                                        count = (int)inst.operand[0];
                                    }
                                    if (stack.Count < count)
                                    {
                                        stack.Push(true);
                                    }
                                    else
                                    {
                                        stack.Push(false);
                                    }
                                    break;
                                } // empty check

                            // The former second value ends on top; with fewer than two values Pop
                            // throws and the run ends with ERROR.
                            case XCHG:
                                {
                                    o0 = stack.Pop();
                                    o1 = stack.Pop();
                                    stack.Push(o0);
                                    stack.Push(o1);
                                    break;
                                }
                            // branch = true skips the IP++ at the end of the loop, so execution
                            // resumes exactly at the target.
                            case BR:
                                {
                                    IP = (int)inst.operand[0];
                                    branch = true;
                                    break;
                                }

                            // Branch returns -1 when the test fails or operand[0] is null; IP then
                            // moves on normally.
                            case BRR:
                                {
                                    int addr = Branch(inst, "RR");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BTR:
                                {
                                    int addr = Branch(inst, "TR");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BFA:
                                {
                                    int addr = Branch(inst, "FA");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BEQ:
                                {
                                    int addr = Branch(inst, "EQ");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BNE:
                                {
                                    int addr = Branch(inst, "NE");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BGT:
                                {
                                    int addr = Branch(inst, "GT");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BLT:
                                {
                                    int addr = Branch(inst, "LT");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BGE:
                                {
                                    int addr = Branch(inst, "GE");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case BLE:
                                {
                                    int addr = Branch(inst, "LE");
                                    if (addr >= 0)
                                    {
                                        IP = addr;
                                        branch = true;
                                    }
                                    break;
                                }
                            case CALL:
                                {
                                    if (cCall(inst, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // The return address is popped and jumped to; with an empty call stack
                            // Pop throws and the run ends with ERROR through the catch below.
                            case RET:
                                {
                                    IP = called.Pop();
                                    branch = true;
                                    break;
                                }
                            // CLS 5 with three values on the stack pops just those three.
                            case CLS: // Clear stack
                                {
                                    if (inst.operand == null)
                                    {
                                        stack.Clear();
                                    }
                                    else
                                    {
                                        int count = (int)inst.operand[0];
                                        if (stack.Count < count)
                                        {
                                            count = stack.Count;
                                        }
                                        for (int i = 0; i < count; i++)
                                        {
                                            stack.Pop();
                                        }
                                    }
                                    branch = false;
                                    break;
                                }
                            case BRS:
                                {
                                    if (cBRS(inst, ref IP, ref branch) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }

                            // THROW records the exception in the exception field and either jumps
                            // to a catch address or ends the run returning a code: -1 for no
                            // operand, a message or a LocalException operand, the given int code,
                            // or ERROR for any other payload.
                            case THROW:
                                {
                                    int code = -1;
                                    if (inst.operand == null || inst.operand.Length == 0)
                                    {
                                        exception = new LocalException(-1, inst.lineNo);
                                    }
                                    else if (inst.operand[0] is int)
                                    {
                                        int cd = (int)inst.operand[0];
                                        exception = new LocalException(cd, inst.lineNo);
                                        code = cd;
                                    }
                                    else if (inst.operand[0] is string)
                                    {
                                        string str = (string)inst.operand[0];
                                        exception = new LocalException(str, inst.lineNo);
                                    }
                                    else if (inst.operand[0] is LocalException)
                                    {
                                        exception = (LocalException)inst.operand[0];
                                    }
                                    else
                                    {
                                        // The next lines set Message, Info and lineNo themselves,
                                        // so the constructor contributes only code -1.
                                        exception = new LocalException(null, -1);
                                        exception.Message = "";
                                        exception.Info = inst.operand[0];
                                        exception.lineNo = inst.lineNo;
                                        code = ERROR;
                                    }
                                    if (inst.operand != null && inst.operand.Length > 1)
                                    {
                                        // The catch address must be a boxed Int32 for the handling
                                        // below to start.
                                        if (inst.operand[1] != null && inst.operand[1] is Int32)
                                        {
                                            // -1: no Try around the Raise in its own routine, so
                                            // the innermost Try running in a caller catches it.
                                            int handler = (int)inst.operand[1];
                                            // With handler -1, unwindToHandler trims state back to
                                            // the innermost running Try and replaces handler with
                                            // that Try's catch address; with no usable record the
                                            // run ends returning code.
                                            if (handler < 0 && !unwindToHandler(ref handler))
                                            {
                                                lastAddr = IP;
                                                return code;
                                            }
                                            // A Try in the same routine is the innermost record
                                            // and is popped here, so a THROW inside its catch
                                            // block goes to an outer Try; the search path already
                                            // popped its record inside unwindToHandler.
                                            if ((int)inst.operand[1] >= 0 && tryHandlers.Count > 0)
                                                tryHandlers.Pop();
                                            // The exception object is left on the stack for the
                                            // catch code to take.
                                            stack.Push(exception);
                                            // branch is not set, so the IP++ below makes execution
                                            // continue at the instruction after the catch address.
                                            IP = handler;
                                        }
                                    }
                                    else
                                    {
                                        // Without a catch address the exception ends the run; a
                                        // THROW with int code 9 returns the same value as ERROR.
                                        lastAddr = IP;
                                        return code;
                                    }
                                    break;
                                }
                            // Each ENTER opens an empty scope, so names declared inside are
                            // dropped by the matching LEAVE.
                            case ENTER:
                                {
                                    local.Add(new SymbolTable());
                                    break;
                                }
                            case LEAVE:
                                {
                                    // LEAVE n removes up to n innermost scopes and stops early
                                    // when none is left, so LEAVE 3 with two scopes open removes
                                    // both; a plain LEAVE removes one.
                                    int top = local.Count - 1;
                                    if (inst.operand != null)
                                    {
                                        for (int i = 0; i < (int)inst.operand[0]; i++)
                                        {
                                            top = local.Count - 1;
                                            if (top < 0)
                                                break;
                                            local.RemoveAt(top);
                                        }
                                    }
                                    else
                                    {
                                        if (top >= 0)
                                        {
                                            local.RemoveAt(top);
                                        }
                                    }
                                    // A Try whose scope is left (at its end, or by Return, Exit
                                    // or Goto) catches no more.
                                    while (tryHandlers.Count > 0 && tryHandlers.Peek()[1] > local.Count)
                                        tryHandlers.Pop();
                                    break;
                                }
                            // GSYM and LSYM return ERROR, with no message set, when the name
                            // already exists in the target table.
                            case GSYM:
                                {
                                    if (cGSYM(inst.operand) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case LSYM:
                                {
                                    if (cLSYM(inst.operand) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            // A ProcessStartInfo operand runs the program and pushes its output
                            // and exit code; a string operand is started through the shell with
                            // nothing read back and nothing pushed.
                            case SHELL:
                                {
                                    Process proc = new Process();
                                    if (inst.operand[0] is ProcessStartInfo)
                                    {
                                        bool input_param = false;
                                        string input_text = "";
                                        if (inst.operand.Length >= 2)
                                        {
                                            // When operand[1] is true, the text for the program's
                                            // standard input is popped first, so it must sit above
                                            // the command pieces.
                                            input_param = (bool)inst.operand[1];
                                            if (input_param)
                                            {
                                                input_text = (string)stack.Pop();
                                            }
                                        }
                                        proc.StartInfo = (ProcessStartInfo)inst.operand[0];
                                        // An empty FileName means the command line is on the
                                        // stack. Pieces are prepended as they are popped, so with
                                        // "ls " below "-l" the line becomes "ls -l".
                                        if (proc.StartInfo.FileName == "")
                                        {
                                            string param = "";
                                            object o;
                                            // Each value's type is checked before it is popped, so
                                            // the joining stops at the first other value beneath.
                                            while (stack.Count > 0 && ((o = stack.Peek()) is string || o is int || o is double))
                                                param = stack.Pop().ToString() + param;
                                            // Only the first space splits: "ls -l /tmp" runs ls
                                            // with arguments "-l /tmp", while a line with no space
                                            // is used whole as the program name.
                                            string[] cmd = param.Split(new char[] { ' ' }, 2);
                                            if (cmd.Length > 1)
                                            {
                                                proc.StartInfo.FileName = cmd[0];
                                                proc.StartInfo.Arguments = cmd[1];
                                            }
                                            else
                                            {
                                                proc.StartInfo.FileName = param;
                                                proc.StartInfo.Arguments = "";
                                            }
                                        }
                                        proc.Start();
                                        // Input is written after Start and before the output is
                                        // read.
                                        if (input_text != "")
                                        {
                                            proc.StandardInput.WriteLine(input_text);
                                        }
                                        // Output is read to the end and the process waited for
                                        // before ExitCode is read. CRLF is turned into
                                        // LF, and two values are pushed: the text, then the exit
                                        // code on top.
                                        string out_str = proc.StandardOutput.ReadToEnd();
                                        proc.WaitForExit();
                                        out_str = out_str.Replace("\r\n", "\n");
                                        stack.Push(out_str);
                                        stack.Push(proc.ExitCode);
                                    }
                                    else
                                    {
                                        // The string operand is the program, document or command
                                        // line to open, in a normal window.
                                        proc.StartInfo.UseShellExecute = true;
                                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                                        proc.StartInfo.FileName = (string)inst.operand[0];
                                        // Outside Windows nothing opens a .bat file (a block of
                                        // commands) or a command line: sh runs it.
                                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                                        {
                                            // A .bat path is given to sh as its script file;
                                            // anything else becomes -c '...' with each ' replaced
                                            // by '\'' so quotes inside survive, turning echo 'hi'
                                            // into -c 'echo '\''hi'\'''.
                                            proc.StartInfo.Arguments = proc.StartInfo.FileName.EndsWith(".bat") ? proc.StartInfo.FileName
                                                : "-c '" + proc.StartInfo.FileName.Replace("'", "'\\''") + "'";
                                            proc.StartInfo.FileName = "sh";
                                        }
                                        proc.Start();
                                    }
                                    break;
                                }
                            // cInvoke may set IP to a script-class member and set branch, in which
                            // case nothing is pushed yet.
                            case INVOKE:
                                {
                                    if (cInvoke(inst.operand, ref IP, ref branch, IP) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case ENUM:
                                {
                                    cEnum(inst.operand);
                                    break;
                                }
                            case COLL:
                                {
                                    cColl(inst.operand);
                                    break;
                                }
                            // cSysCall may move IP (anonymous calls, LOCK) and set branch.
                            case SYSCALL:
                                {
                                    if (cSysCall(inst.operand, ref IP, ref branch) != 0)
                                    {
                                        lastAddr = IP;
                                        return ERROR;
                                    }
                                    break;
                                }
                            case CONVERT:
                                {
                                    cConvert(inst.operand);
                                    break;
                                }
                            case GETOBJ:
                                {
                                    cGetObj(inst.operand);
                                    break;
                                }
                            case SETOBJ:
                                {
                                    cSetObj(inst.operand);
                                    break;
                                }

                            case NOP: // NOP
                                {
                                    break;
                                }
                            // Unknown opcodes are skipped like NOP.
                            default:
                                {
                                    break;
                                }

                        } // case 
                    }
                    finally
                    {
                        if (taken)
                            Monitor.Exit(csyncObj);
                    }

                    // The check follows every instruction; with stackSize 1000, the instruction
                    // that brings the count to exactly 1000 ends the run with IP001.
                    if (stack.Count() == stackSize)
                    {
                        logger.error(0, StageName, "IP001", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP001: {1}", IP,
                            logger.getMessage("IP001"));
                        lastAddr = IP;
                        return ERROR;
                    }

                    // After a jump IP already points at the target; otherwise IP advances, and
                    // running off the end of the code ends the loop with rc 0.
                    if (branch)
                    {
                        branch = false;
                    }
                    else
                    {
                        IP++;
                        if (IP == il.Count())
                            break;
                    }

                    if (this.debug != null)
                    {
                        // Breakpoints and steps are reported before the next instruction runs, and
                        // the debugger may move IP through the ref argument.
                        if (il[IP].breakPoint == true)
                            this.debug.notifyIP(ILDebugger.NotifyMode.BREAK, ref IP,
                                called, this.stack, global, local, refs);
                        else if (this.stepMode != ILDebugger.StepMode.NONE)
                            this.debug.notifyIP(ILDebugger.NotifyMode.STEP, ref IP,
                                called, this.stack, global, local, refs);
                        // ExitFlag set by the debugger ends the run with DEBUG_EXIT.
                        if (this.ExitFlag == true)
                        {
                            rc = DEBUG_EXIT;
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException; // report what the called member threw
                // Any .NET exception thrown while running, such as a Pop on an empty stack or a
                // failed cast, becomes ERROR with its message and trace logged.
                rc = ERROR;
                FatalErrorMessage = string.Format("{0:0####}: {1}", IP, ex.Message);
                logger.error(IP, StageName, "", ex.Message);
                // The message formatted with the address is replaced here, so FatalErrorMessage
                // ends up holding ex.Message alone.
                FatalErrorMessage = ex.Message;
                logger.error(IP, StageName, "", ex.StackTrace);
                StackTrace = ex.StackTrace;
            }
            finally
            {
                // Only a run that took a monitor from the pool returns one; nested runs end before
                // their caller does, so the top of forSync is this run's monitor.
                if (forLock != null)
                    forSyncStock.Push(forSync.Pop());
            }

            lastAddr = IP;
            return rc;
        }

        /// <summary>
        /// Debugging method
        /// </summary>
        /// <returns>Top accumulator element</returns>
        public object getStackTop()
        {
            if (this.stack.Count > 0)
                return this.stack.Peek();
            else
                return null;
        }

        /// <summary>
        /// Branch Decision
        /// </summary>
        /// <param name="inst">Instruction object</param>
        /// <param name="comp">Comparison operation</param>
        /// <returns>Branch destination address</returns>
        private int Branch(Instruction inst, string comp = "EQ")
        {
            object o1, o2;

            int branchAddr = -1;
            // With a null target nothing is popped, so the compared values stay on the stack.
            if (inst.operand[0] == null)
                return branchAddr;

            switch (comp)
            {
                case "EQ":
                    {
                        // EQ with a bool on top: if the value below is also a bool the two are
                        // compared and both popped; otherwise the single bool acts as a condition
                        // and the value below stays. So a stack holding 5 under true branches and
                        // keeps 5.
                        o1 = stack.Pop();
                        // A null on top is compared with the next value, which is popped; EQ
                        // branches only when both are null.
                        if (o1 != null)
                        {
                            if (o1 is bool)
                            {
                                if (stack.Count > 0 && stack.Peek() is bool)
                                {
                                    o2 = stack.Pop(); // remove from stack

                                    if ((bool)o1 == (bool)o2)
                                        branchAddr = (int)inst.operand[0];
                                    else
                                        branchAddr = -1;
                                }
                                else
                                {
                                    if ((bool)o1 == true)
                                        branchAddr = (int)inst.operand[0];
                                    else
                                        branchAddr = -1;
                                }
                            }
                            else
                            {
                                o2 = stack.Pop();
                                if ((o1 is Int32) && (o2 is Int32))
                                {
                                    if ((Int32)o2 == (Int32)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is Double || o2 is Double)
                                {
                                    if (Convert.ToDouble(o2) == Convert.ToDouble(o1))
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is String && o2 is String)
                                {
                                    if ((string)o2 == (string)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is DateTime && o2 is DateTime)
                                {
                                    if ((DateTime)o2 == (DateTime)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else
                                {
                                    logger.error(0, StageName, "IP005", "");
                                    FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                        logger.getMessage("IP005"));
                                    branchAddr = -1;
                                }
                            }
                        }
                        else if ((o2 = stack.Pop()) == null)
                            branchAddr = (int)inst.operand[0];
                        else
                            branchAddr = -1;
                        break;
                    }
                // NE mirrors EQ: a lone bool branches when it is false, two bools when they
                // differ, and a null on top branches when the value below is not null.
                case "NE":
                    {
                        o1 = stack.Pop();
                        if (o1 != null)
                        {
                            if (o1 is bool)
                            {
                                if (stack.Count > 0 && stack.Peek() is bool)
                                {
                                    o2 = stack.Pop(); // remove from stack

                                    if ((bool)o1 != (bool)o2)
                                        branchAddr = (int)inst.operand[0];
                                    else
                                        branchAddr = -1;
                                }
                                else
                                {
                                    if ((bool)o1 == false)
                                        branchAddr = (int)inst.operand[0];
                                    else
                                        branchAddr = -1;
                                }
                            }
                            else
                            {
                                o2 = stack.Pop();
                                if ((o1 is Int32) && (o2 is Int32))
                                {
                                    if ((Int32)o2 != (Int32)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is Double || o2 is Double)
                                {
                                    if (Convert.ToDouble(o2) != Convert.ToDouble(o1))
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is String && o2 is String)
                                {
                                    if ((string)o2 != (string)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else if (o1 is DateTime && o2 is DateTime)
                                {
                                    if ((DateTime)o2 != (DateTime)o1)
                                    {
                                        branchAddr = (int)inst.operand[0];
                                    }
                                }
                                else
                                {
                                    if (o1 == null)
                                    {
                                        if ((string)o2 != null)
                                        {
                                            branchAddr = (int)inst.operand[0];
                                        }
                                    }
                                    else
                                    {
                                        logger.error(0, StageName, "IP005", "");
                                        FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                            logger.getMessage("IP005"));
                                        branchAddr = -1;
                                    }
                                }
                            }
                        }
                        else if ((o2 = stack.Pop()) != null)
                            branchAddr = (int)inst.operand[0];
                        else
                            branchAddr = -1;

                        break;
                    }
                case "GT":
                    {
                        // Ordered tests pop the right operand first, so for a stack holding 3
                        // under 5, BLT tests 3 < 5 and branches. Ints, mixed int and double, and
                        // DateTimes can be ordered; strings and other types log IP005 and do not
                        // branch.
                        o2 = stack.Pop();
                        o1 = stack.Pop();
                        if ((o1 is Int32) && (o2 is Int32))
                        {
                            if ((Int32)o1 > (Int32)o2)
                            {
                                if (inst.operand[0] != null)
                                    branchAddr = (int)inst.operand[0];
                                else
                                    branchAddr = -1;
                            }
                        }
                        else if (o1 is Double || o2 is Double)
                        {
                            if (Convert.ToDouble(o1) > Convert.ToDouble(o2))
                                branchAddr = (int)inst.operand[0];
                        }
                        else if (o1 is DateTime && o2 is DateTime)
                        {
                            if ((DateTime)o1 > (DateTime)o2)
                                branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }

                        break;
                    }
                case "GE":
                    {
                        o2 = stack.Pop();
                        o1 = stack.Pop();
                        if ((o1 is Int32) && (o2 is Int32))
                        {
                            if ((Int32)o1 >= (Int32)o2)
                            {
                                branchAddr = (int)inst.operand[0];
                            }
                        }
                        else if (o1 is Double || o2 is Double)
                        {
                            if (Convert.ToDouble(o1) >= Convert.ToDouble(o2))
                                branchAddr = (int)inst.operand[0];
                        }
                        else if (o1 is DateTime && o2 is DateTime)
                        {
                            if ((DateTime)o1 >= (DateTime)o2)
                                branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }

                        break;
                    }
                case "LT":
                    {
                        o2 = stack.Pop();
                        o1 = stack.Pop();
                        if ((o1 is Int32) && (o2 is Int32))
                        {
                            if ((Int32)o1 < (Int32)o2)
                            {
                                branchAddr = (int)inst.operand[0];
                            }
                        }
                        else if (o1 is Double || o2 is Double)
                        {
                            if (Convert.ToDouble(o1) < Convert.ToDouble(o2))
                                branchAddr = (int)inst.operand[0];
                        }
                        else if (o1 is DateTime && o2 is DateTime)
                        {
                            if ((DateTime)o1 < (DateTime)o2)
                                branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }

                        break;
                    }
                case "LE":
                    {
                        o2 = stack.Pop();
                        o1 = stack.Pop();
                        if ((o1 is Int32) && (o2 is Int32))
                        {
                            if ((Int32)o1 <= (Int32)o2)
                            {
                                branchAddr = (int)inst.operand[0];
                            }
                        }
                        else if (o1 is Double || o2 is Double)
                        {
                            if (Convert.ToDouble(o1) <= Convert.ToDouble(o2))
                                branchAddr = (int)inst.operand[0];
                        }
                        else if (o1 is DateTime && o2 is DateTime)
                        {
                            if ((DateTime)o1 <= (DateTime)o2)
                                branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }

                        break;
                    }
                // TR branches on true or on any non-zero int, FA on false or 0; only one value is
                // popped.
                case "TR":
                    {
                        o1 = stack.Pop();
                        if ((o1 is bool) && (bool)o1)
                        {
                            branchAddr = (int)inst.operand[0];
                        }
                        else if ((o1 is int) && ((int)o1 != 0))
                        {
                            branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }
                        break;
                    }
                case "FA":
                    {
                        o1 = stack.Pop();
                        if ((o1 is bool) && !(bool)o1)
                        {
                            branchAddr = (int)inst.operand[0];
                        }
                        else if ((o1 is int) && ((int)o1 == 0))
                        {
                            branchAddr = (int)inst.operand[0];
                        }
                        else
                        {
                            logger.error(0, StageName, "IP005", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP005: {1}", branchAddr,
                                logger.getMessage("IP005"));
                            branchAddr = -1;
                        }
                        break;
                    }
                // RR jumps to the address of the named global and pops nothing; an unknown name
                // means no jump.
                case "RR":
                    {
                        string symbol = (string)inst.operand[0];
                        if (global.ContainsKey(symbol))
                        {
                            branchAddr = global[symbol].addr;
                        }
                        else
                        {
                            branchAddr = -1;
                        }
                        break;
                    }
                default:
                    break;

            } // switch

            return branchAddr;
        }

        /// <summary>
        /// Accumulator stack peek method
        /// </summary>
        /// <returns>Accumulator stack top element</returns>
        public object peek()
        {
            if (this.stack.Count > 0)
                return this.stack.Peek();
            else
                return null;
        }

        /// <summary>
        /// Compute x op y
        /// </summary>
        /// <param name="x">Left side operand</param>
        /// <param name="y">Right side operand</param>
        /// <param name="op">Operator</param>
        /// <param name="p">Instruction Pointer (For error message)</param>
        /// <returns>Result</returns>
        public object arithOpr(object x, object y, byte op, int p)
        {
            // y is examined first, so a bad right operand is reported before a bad left one; both
            // are also kept as doubles, and ints are flagged so int with int can stay in integer
            // arithmetic.
            bool i1 = false, i2 = false;
            double y1, x1;
            int n1 = 0, n2 = 0;

            if (y is Int32)
            {
                i2 = true;
                n2 = (Int32)y;
                y1 = (double)n2;
            }
            else if (y is double)
            {
                y1 = (double)y;
            }
            else
            {
                logger.error(p, StageName, "IP013", "");
                FatalErrorMessage = string.Format("{0:0####}: IP013: {1}", p,
                    logger.getMessage("IP013"));
                return null;
            }

            if (x is int)
            {
                i1 = true;
                n1 = (int)x;
                x1 = (double)n1;
            }
            else if (x is double)
            {
                x1 = (double)x;
            }
            else
            {
                logger.error(p, StageName, "IP013", "");
                FatalErrorMessage = string.Format("{0:0####}: IP013: {1}", p,
                   logger.getMessage("IP013"));
                return null;
            }

            object n = null;
            // Two ints use integer arithmetic: 7 / 2 gives 3 and 7 % 2 gives 1, and an int
            // division by 0 throws DivideByZeroException, which execute turns into ERROR.
            if (i1 && i2)
            {
                switch (op)
                {
                    case ADD: n = n1 + n2; break;
                    case SUB: n = n1 - n2; break;
                    case MUL: n = n1 * n2; break;
                    case DIV: n = n1 / n2; break;
                    case REM: n = n1 % n2; break;
                    default:
                        break;
                }
            }
            else
            {
                // Any double makes the whole operation double: 7 / 2.0 gives 3.5, and a division
                // by 0.0 gives infinity instead of an exception.
                switch (op)
                {
                    case ADD: n = x1 + y1; break;
                    case SUB: n = x1 - y1; break;
                    case MUL: n = x1 * y1; break;
                    case DIV: n = x1 / y1; break;
                    case REM: n = x1 % y1; break;
                    default:
                        break;
                }
            }

            return n;
        }

        /// <summary>
        /// Compute x op y
        /// </summary>
        public object logicalOpr(object x, object y, byte op, int p)
        {
            int n1 = 0, n2 = 0;
            bool b1 = false, b2 = false;

            bool bools = false;

            // Only matching pairs are accepted; an int with a bool logs IP014 and returns null.
            if (x is int && y is int)
            {
                n2 = (int)y;
                n1 = (int)x;
            }
            else if (x is bool && y is bool)
            {
                b1 = (bool)x;
                b2 = (bool)y;
                bools = true;
            }
            else
            {
                logger.error(p, StageName, "IP014", "");
                FatalErrorMessage = string.Format("{0:0####}: IP014: {1}", p,
                    logger.getMessage("IP014"));
                return null;
            }

            object n = null;
            if (bools)
            {
                switch (op)
                {
                    case AND: n = b1 & b2; break;
                    case OR: n = b1 | b2; break;
                    case XOR: n = b1 ^ b2; break;
                    default:
                        break;
                }
            }
            else
            {
                // Ints are combined bitwise: 6 AND 3 gives 2, 6 OR 3 gives 7, 6 XOR 3 gives 5.
                switch (op)
                {
                    case AND: n = n1 & n2; break;
                    case OR: n = n1 | n2; break;
                    case XOR: n = n1 ^ n2; break;
                    default:
                        break;
                }
            }

            return n;
        }

        /// <summary>
        /// Innermost scope, or null when no scope is open; callers that add to it need an open
        /// scope.
        /// </summary>
        private SymbolTable CurrentLocal
        {
            get
            {
                if (this.local.Count == 0)
                    return null;
                return this.local[this.local.Count - 1];
            }
        }

        /// <summary>
        /// Helper method(Get symbol definition object)
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <param name="searchGlobal">Search flag for global table</param>
        private SymbolDef getSymbolDef(string symbol, bool searchGlobal = false)
        {
            // Returns null at once when there are no tables at all or no name.
            if ((local.Count == 0 && global.Count == 0) || (symbol == null))
                return null;

            // Scopes are searched from innermost outward, so an inner name hides an outer one and
            // any local hides a global with the same name.
            for (int i = local.Count - 1; i >= 0; i--)
            {
                if ((local[i]).ContainsKey(symbol))
                {
                    return (local[i])[symbol];
                }
            }

            if (searchGlobal && global.Count > 0)
            {
                if (global.ContainsKey(symbol))
                {
                    return global[symbol];
                }
            }
            return null;
        }

        /// <summary>
        /// Helper method(Set new value in symbol table)
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <param name="val">New value</param>
        /// <param name="searchGlobal">Search all</param>
        /// <param name="force">Force to set to local</param>
        /// <returns>Found level</returns>
        private int setSymbolDef(string symbol, object val, bool searchGlobal = false, bool force = false)
        {
            // Updates the value where containsSymbolDef finds the name; when it is not found and
            // force is set, adds it to the innermost scope. The result is the found level, so a
            // forced creation still returns -1.
            int rlevel = containsSymbolDef(symbol, searchGlobal);
            if (rlevel == Interpreter.FOUND_GLOBAL)
            {
                global[symbol].value = val;
            }
            else if (rlevel >= 0)
            {
                local[rlevel][symbol].value = val;
            }
            else if (force == true && CurrentLocal != null)
            {
                SymbolDef def = new SymbolDef();
                def.value = val;
                CurrentLocal.Add(symbol, def);
            }

            return rlevel;
        }

        /// <summary>
        /// Helper method(Check the existance of the specified symbol) 
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <param name="searchGlobal">Search flag for global table</param>
        /// <returns>Found level(FOUND_GLOBAL if found in global table, 0 or above means that the level of local table</returns>
        private int containsSymbolDef(string symbol, bool searchGlobal = false)
        {
            // Without a global search and with no scopes nothing can be found.
            if ((searchGlobal == false && local.Count == 0) || symbol == null)
                return -1;

            for (int i = local.Count - 1; i >= 0; i--)
            {
                if ((local[i]).ContainsKey(symbol))
                {
                    return i;
                }
            }

            if (searchGlobal && global.Count > 0)
            {
                if (global.ContainsKey(symbol))
                {
                    return Interpreter.FOUND_GLOBAL;
                }
            }
            return -1;
        }

        /// <summary>
        /// Helper method(see whether the value of the variable is not null)
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <returns>True if not null</returns>
        public bool IsSet(string symbol)
        {
            // An unknown name counts as null, so IsSet is false for it.
            return !IsNull(symbol);
        }

        /// <summary>
        /// Helper method(see whether it is null)
        /// </summary>
        /// <param name="symbol">Symbol</param>
        /// <returns>True if null</returns>
        public bool IsNull(string symbol)
        {
            // Locals are searched before globals; the first definition found decides.
            int ret = containsSymbolDef(symbol, true);
            if (ret == Interpreter.FOUND_GLOBAL)
            {
                return (global[symbol].value == null);
            }
            else
            {
                return ret < 0 || local[ret][symbol].value == null;
            }
        }

        /// <summary>
        /// Helper method(Find head address of the specified subroutine)
        /// </summary>
        /// <param name="symbol">Symbol to find</param>
        /// <returns>Address</returns>
        public int AddressOf(string symbol)
        {
            // Only FUNCTION and SUB entries of the compiler's symbol list match; with several, the
            // first in list order wins.
            IEnumerable<RefSymbol> matSym = from sym in symbolList where
                sym.name == symbol && (sym.symType == RefSymbolType.FUNCTION || sym.symType == RefSymbolType.SUB)
                select sym;
            if (matSym.Count() == 0)
                return -1;

            IEnumerator<RefSymbol> symbols = matSym.GetEnumerator();
            symbols.MoveNext();
            RefSymbol sym1 = symbols.Current;

            // location is the IL address where the routine starts, the form Invoke takes.
            return sym1.location; 
        }

        /// <summary>
        /// Helper method(Return all global variables)
        /// </summary>
        /// <returns>Array of [var-name, value] list</returns>
        public Object[] GetGlobalVars() // returns [name, value]
        {
            List<object> results = new List<object>();
            foreach (string key in global.Keys)
            {
                // Only values of the five simple types are listed; arrays, objects and nulls are
                // left out. Each element is a two-element object[] {name, value}.
                if(global[key].value is double || global[key].value is int || global[key].value is string
                    || global[key].value is bool || global[key].value is DateTime)
                    results.Add(new object[] { key, global[key].value }); // [var-name, value]
            }
            return results.ToArray();
        }

        /// <summary>
        /// Helper method(Store runtime parameters to script)
        /// </summary>
        /// <param name="p">Variables</param>
        /// <returns>True for success</returns>
        public bool SaveAsVars(Dictionary<object, object> p) // returns true/false
        {
            bool ret = true;

            try
            {
                foreach (object key in p.Keys)
                {
                    SymbolDef def = new SymbolDef();
                    def.value = p[key];
                    def.type = SymbolTable.SCALAR;
                    // Entries go into the innermost scope as scalars. A key already present, a
                    // non-string key or no open scope throws, and the method returns false while
                    // the entries added before the failure remain.
                    CurrentLocal.Add((string)key, def);
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Diagnosis method(Global storage dump)
        /// </summary>
        /// <returns>String</returns>
        public string Diagnosis_DumpGlobalStorage()
        {
            // One "name: definition" line per global, using SymbolDef.ToString.
            return string.Join("\n", global.Select(kv => kv.Key + ": " + kv.Value));
        }

        /// <summary>
        /// Diagnosis method(Local storage dump)
        /// </summary>
        /// <returns>string</returns>
        public string Diagnosis_DumpLocalStorage(int level)
        {
            return string.Join("\n", local[level].Select(kv => kv.Key + ": " + kv.Value));
        }

        /// <summary>
        /// Diagnosis method(Intermediate language dump)
        /// </summary>
        /// <param name="start">Start line number</param>
        /// <param name="end">End line number</param>
        public string Diagnosis_DumpIL(int start, int end)
        {
            StringBuilder sb = new StringBuilder();
            // start and end are IL addresses and both are included; an address outside the program
            // throws.
            for (int i = start; i <= end; i++)
            {
                sb.Append(string.Format("{0:0####}: {1:g}\n", i, il[i].ToString()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Diagnosis method(get depth of local storage)
        /// </summary>
        public int Diagnosis_GetLocalDepth()
        {
            return local.Count;
        }

        /// <summary>
        /// Diagnosos method
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Symbol definition</returns>
        public SymbolDef GetGlobalSymbolDef(string key)
        {
            return global[key];
        }

        public int Diagnosis_GetGlobalCount()
        {
            return global.Count;
        }

        public int Diagnosis_GetLastAddress()
        {
            // Address of the last instruction, -1 for empty code.
            return il.Count() - 1;
        }

        public int Diagnosis_GetLastSystemAddress()
        {
            return il.sysIncludeAddr;
        }

        public int Diagnosis_GetLocalCount(int level)
        {
            return local[level].Count;
        }

        public object Diagnosis_PeekAccStackTop()
        {
            if (stack.Count == 0)
                return null;
            return stack.Peek();
        }

        public int Diagnosis_PeekCallStackTop()
        {
            if (called.Count == 0)
                return -1;
            return called.Peek();
        }

        public int Diagnosis_CallStackDepth()
        {
            return called.Count;
        }

        public int Diagnosis_AccStackDepth()
        {
            return stack.Count;
        }

        /// <summary>
        /// Calls a script routine synchronously. The arguments are pushed in list order, so the
        /// first argument ends deepest; the run stops before the routine's own RET, so Invoke
        /// pushes no return address and none is popped. For a function (subroutine false) the
        /// result is popped from the top after a successful run; otherwise null is returned.
        /// </summary>
        public object Invoke(int addr, bool subroutine, List<object> prm)
        {
            object retval = null;

            int lastAddr;
            for (int n = 0; n < prm.Count; n++)
            {
                object parm = prm[n];
                stack.Push(parm);
            }

            int r = execute(addr, RET, out lastAddr);
            if (r == OK && !subroutine)
            {
                retval = stack.Pop();
            }
            return retval;
        }

        /// <summary>
        /// Helper method(Invoke external method, function or subroutine)
        /// </summary>
        public object doMethod(object[] operand)
        {
            // Calls static method operand[1] of type operand[0] with one string argument taken
            // from the stack top ("Nothing" for null). The method's return value is discarded and
            // null returned; with an empty stack nothing is called.
            object rtn = null; // return value 
            string cs = (string)operand[0];
            string method = (string)operand[1];

            // An empty method name leaves the stack untouched.
            if (method == "")
                return rtn; // invalid case

            Type ty = Type.GetType(cs);
            if (stack.Count > 0)
            {
                object o = stack.Pop();
                string o1 = null;

                if (o == null)
                    o1 = "Nothing";
                else
                    o1 = o.ToString();
                ty.InvokeMember(method, BindingFlags.InvokeMethod,
                                null, null, //target is null for static
                                new object[] { o1 });
            }
            return rtn;
        }

        /// <summary>
        /// Calls the member described by operand, {type name, member name}, with arguments gathered
        /// from the stack, and pushes the result for methods and properties. plist has one entry
        /// per parameter; only its count is used, plus, when there are exactly two entries, whether
        /// the second value is an object[], which marks a variable-length argument list.
        /// </summary>
        public void doMethod(object[] operand, Dictionary<string, object> plist)
        {
            object[] p;
            string cs = (string)operand[0];
            string method = (string)operand[1];

            if (method == "") // Invalid case
                return;

            int count = plist.Count;
            if (count > 0)
            {
                if (plist.Count == 2)
                {
                    // The enumerator is moved twice to reach the second entry in the dictionary's
                    // enumeration order.
                    Dictionary<string, object>.KeyCollection.Enumerator ke = plist.Keys.GetEnumerator();
                    ke.MoveNext();
                    ke.MoveNext();
                    string key = ke.Current;
                    object val = plist[key];
                    if (val is object[])
                    {
                        // Variable-length form: values are popped until a null is on top or the
                        // stack is empty, filling p from its end. With x, null, a, b on the stack
                        // (b on top) p becomes [null, null, a, b], and x and the null stay on the
                        // stack.
                        int s = stack.Count;
                        p = new object[s]; // prepare parameter
                        for (int i = 0; i < s; i++)
                        {
                            if (stack.Peek() == null)
                                break;
                            p[s - i - 1] = stack.Pop(); // gather parameter
                        }
                    }
                    else
                    {
                        // Fixed form: exactly count values are popped, the last parameter from the
                        // top, so the first argument was pushed first.
                        p = new object[count]; // prepare parameter
                        for (int i = 0; i < count; i++)
                        {
                            p[count - i - 1] = stack.Pop(); // gather parameter
                        }
                    }
                }
                else
                {
                    p = new object[count]; // prepare parameter
                    for (int i = 0; i < count; i++)
                    {
                        p[count - i - 1] = stack.Pop(); // gather parameter
                    }

                }
            }
            else
                p = null;

            MemberInfo[] mems;
            object rtn;

            // Calls naming this class go to the built-ins below on this same instance, and each
            // result is pushed; an unknown name returns without pushing anything.
            if (cs.Equals("nbasic.Interpreter"))
            {
                switch (method)
                {
                    case "IsSet":
                        stack.Push(IsSet((string)p[0]));
                        return;
                    case "IsNull":
                        stack.Push(IsNull((string)p[0]));
                        return;
                    case "AddressOf":
                        stack.Push(AddressOf((string)p[0]));
                        return;
                    case "Invoke":
                        stack.Push(Invoke((int)p[0], (bool)p[1], (List<object>)p[2]));
                        return;
                    case "GetGlobalVars":
                        stack.Push(GetGlobalVars());
                        return;
                    case "SaveAsVars":
                        stack.Push(SaveAsVars((Dictionary<object, object>)p[0]));
                        return;
                    case "Ref":
                        stack.Push(Ref((string)p[0]));
                        return;
                    case "GetRef":
                        stack.Push(GetRef((SymbolDef)p[0]));
                        return;
                    case "GetValue":
                        stack.Push(GetValue((string)p[0]));
                        return;
                    case "PutRef":
                        stack.Push(PutRef((SymbolDef)p[0], p[1]));
                        return;
                    case "PutValue":
                        stack.Push(PutValue((string)p[0], p[1]));
                        return;
                    case "InitializeHttpClient":
                        stack.Push(InitializeHttpClient((int)p[0]));
                        return;
                    case "InitializeHttpServer":
                        stack.Push(InitializeHttpServer((object[])p[0], (Dictionary<object,object>)p[1], (int)p[2]));
                        return;
                    case "GetHttpClient":
                        stack.Push(GetHttpClient((string)p[0]));
                        return;
                    case "PostHttpClient":
                        stack.Push(PostHttpClient((string)p[0], (string)p[1]));
                        return;
                    case "IsReadOnly":
                        stack.Push(IsReadOnly((string)p[0]));
                        return;
                    case "SetReadOnly":
                        stack.Push(SetReadOnly((string)p[0], (bool)p[1]));
                        return;
                    case "UnloadVar":
                        stack.Push(UnloadVar((string)p[0]));
                        return;
                    case "DoEvents":
                        stack.Push(DoEvents());
                        return;
                    case "PostEvent":
                        stack.Push(PostEvent((string)p[0], (object[])p[1]));
                        return;
                    case "Diagnosis_AccStackDepth":
                        stack.Push(Diagnosis_AccStackDepth());
                        return;
                    case "Diagnosis_CallStackDepth":
                        stack.Push(Diagnosis_CallStackDepth());
                        return;
                    case "Diagnosis_PeekCallStackTop":
                        stack.Push(Diagnosis_PeekCallStackTop());
                        return;
                    case "Diagnosis_PeekAccStackTop":
                        stack.Push(Diagnosis_PeekAccStackTop());
                        return;
                    case "Diagnosis_GetLocalCount":
                        stack.Push(Diagnosis_GetLocalCount((int)p[0]));
                        return;
                    case "Diagnosis_GetLastSystemAddress":
                        stack.Push(Diagnosis_GetLastSystemAddress());
                        return;
                    case "Diagnosis_GetLastAddress":
                        stack.Push(Diagnosis_GetLastAddress());
                        return;
                    case "Diagnosis_GetGlobalCount":
                        stack.Push(Diagnosis_GetGlobalCount());
                        return;
                    case "GetGlobalSymbolDef":
                        stack.Push(GetGlobalSymbolDef((string)p[0]));
                        return;
                    case "Diagnosis_GetLocalDepth":
                        stack.Push(Diagnosis_GetLocalDepth());
                        return;
                    case "Diagnosis_DumpIL":
                        stack.Push(Diagnosis_DumpIL((int)p[0], (int)p[1]));
                        return;
                    case "Diagnosis_DumpLocalStorage":
                        stack.Push(Diagnosis_DumpLocalStorage((int)p[0]));
                        return;
                    case "Diagnosis_DumpGlobalStorage":
                        stack.Push(Diagnosis_DumpGlobalStorage());
                        return;
                    default:
                        return;
                }
            }
            // Other types are found with Type.GetType, so cs must be a name it can resolve; the
            // first member with the name decides whether it is treated as a method or a property.
            Type ty = Type.GetType(cs);
            mems = ty.GetMember(method);
            // An unknown member returns without pushing a result.
            if (mems.Length == 0)
            {
                return;
            }
            MemberTypes memt_1st = mems[0].MemberType;

            if (memt_1st == MemberTypes.Method)
            {
                bool retry = false;
                rtn = null;
                try
                {
                   // The method is first called as a static member of cs. If it cannot be bound,
                   // it is retried on the type of p[0] with p[0] removed from the arguments; the
                   // second attempt also has a null target. What the method throws is passed on.
                   rtn = ty.InvokeMember(method, BindingFlags.InvokeMethod, null, null, p);
                }
                catch (Exception e) when (!(e is TargetInvocationException))
                {
                    retry = true;
                }

                if (retry)
                {
                   // The retry drops p[0], whose type becomes the one searched: p = [obj, x] is
                   // retried as a static member of obj's type with the single argument x.
                   object[] q = new object[0];
                   if (p != null)
                   {
                       q = new object[p.Length - 1];
                       for (int i = 1; i <= p.Length - 1; i++)
                       {
                           q[i - 1] = p[i];
                       }
                   }
                   ty = p[0].GetType();
                   rtn = ty.InvokeMember(method, BindingFlags.InvokeMethod, null, null, // target is null for static
                               q);
                }

                // The result is pushed even for a void method, in which case it is null.
                stack.Push(rtn);
                return;
            }
            if (memt_1st == MemberTypes.Property)
            {
                // A property is read from the object in p[0]; other arguments are ignored.
                rtn = ty.InvokeMember(method, BindingFlags.GetProperty, null, p[0], null);
                stack.Push(rtn);
            }
        } // End of doMethod

        /// <summary>
        /// Pushes a variable's value for LDL, searching scopes innermost first and then globals,
        /// with IP006 when nothing is found. An ARRAY factor pops an index and a HASH factor pops a
        /// key, both pushed before LDL; a value held in a Factor wrapper is unwrapped before use.
        /// </summary>
        private int cLDL(object[] operand, int p)
        {
            if (operand[0] is Factor)
            {
                Factor factor1 = (Factor)operand[0];
                if (factor1.ftype == Factor.FactorType.ARRAY)
                {
                    // The index must be a boxed int when it selects from a List<object>, an
                    // object[] or a List<DataTable>; dictionaries and Hashtables use it as a key.
                    object index = stack.Pop();
                    string name = factor1.name.ToString();
                    SymbolDef def1 = getSymbolDef(name, true);
                    if (def1 == null)
                    {
                        logger.error(p, StageName, "IP006", factor1.ToString());
                        FatalErrorMessage = string.Format("{0:0####}: IP006: {1}", p,
                            logger.getMessage("IP006"));
                        return ERROR;
                    }
                    if (def1.value is List<object>)
                    {
                        // The list is copied to an array to index it; an index past the end
                        // throws, which execute reports as ERROR.
                        object[] obj = ((List<object>)def1.value).ToArray();
                        stack.Push(obj[(int)index]);
                    }
                    else if (def1.value is Dictionary<object, object>)
                    {
                        Dictionary<object, object> dict1 = (Dictionary<object, object>)def1.value;
                        // A missing key in a Dictionary throws KeyNotFoundException; a Hashtable,
                        // below, gives null instead.
                        stack.Push(dict1[index]);
                    }
                    else if (def1.value is Hashtable)
                    {
                        Hashtable dict2 = (Hashtable)def1.value;
                        stack.Push(dict2[index]);
                    }
                    else if (def1.value is Factor)
                    {
                        Factor factor = (Factor)def1.value;
                        if (factor.value is Dictionary<object, object> dict)
                        {
                            stack.Push(dict[index]);
                        }
                        else if (factor.value is Hashtable dict2)
                        {
                            stack.Push(dict2[index]);
                        }
                        else if (factor.value is List<object> obj)
                        {
                            object[] obj2 = obj.ToArray();
                            stack.Push(obj2[(int)index]);
                        }
                    }
                    else if (def1.value is List<DataTable>)
                    {
                        List<DataTable> tlist = (List<DataTable>)def1.value;
                        stack.Push(tlist[(int)index]);
                    }
                    else
                    {
                        // Anything not matched above must be an object[], or the cast throws.
                        object[] obj = (object[])def1.value;
                        stack.Push(obj[(int)index]);
                    }
                }
                else if (factor1.ftype == Factor.FactorType.HASH)
                {
                    // HASH access needs a Dictionary<object, object>, directly or inside a Factor;
                    // any other value is IP006.
                    object key = stack.Pop();
                    string name = factor1.name.ToString();
                    SymbolDef def1 = getSymbolDef(name, true);
                    if (def1 == null)
                    {
                        logger.error(p, StageName, "IP006", factor1.ToString());
                        FatalErrorMessage = string.Format("{0:0####}: IP006: {1}", p,
                            logger.getMessage("IP006"));
                        return ERROR;
                    }
                    Dictionary<object, object> dict;
                    if (def1.value is Dictionary<object, object>)
                        dict = (Dictionary<object, object>)def1.value;
                    else if (def1.value is Factor)
                        dict = (Dictionary<object, object>)((Factor)def1.value).value;
                    else
                    {
                        logger.error(p, StageName, "IP006", factor1.ToString());
                        FatalErrorMessage = string.Format("{0:0####}: IP006: {1}", p,
                            logger.getMessage("IP006"));
                        return ERROR;
                    }

                    stack.Push(dict[key]);
                }
                else
                {
                    // A scalar pushes the variable's value, unwrapping a Factor, so the definition
                    // itself is not put on the stack.
                    string name = factor1.name.ToString();
                    SymbolDef def1 = getSymbolDef(name, true);
                    if (def1 == null)
                    {
                        logger.error(p, StageName, "IP006", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP006: {1}", p,
                            logger.getMessage("IP006"));
                        return ERROR;
                    }
                    if(def1.value is Factor)
                    {
                        Factor factor = (Factor)def1.value;
                        stack.Push(factor.value);
                    } else
                    {
                        stack.Push(def1.value);
                    }

                }
            }
            else
            {
                // A plain string operand names a variable looked up and unwrapped the same way.
                string str = (string)operand[0];
                SymbolDef def1 = getSymbolDef(str, true);
                if (def1 == null)
                {
                    logger.error(p, StageName, "IP006", str);
                    FatalErrorMessage = string.Format("{0:0####}: IP006: {1}", p,
                        logger.getMessage("IP006"));
                    return ERROR;
                }
                if(def1.value is Factor)
                {
                    object obj = ((Factor)def1.value).value;
                    stack.Push(obj);
                } 
                else
                {
                    stack.Push(def1.value);
                }

            }
            return OK;
        }

        /// <summary>
        /// Loads from the global table only, with IP007 for a missing name. Array access pops an
        /// index as LDL does; a non-array factor loads the value only when operand[1] is 0, and
        /// otherwise pushes a copy of the definition whose value is the class object.
        /// </summary>
        private int cLDS(object[] operand, int p) // LDS
        {
            if (operand[0] is Factor)
            {
                Factor factor1 = (Factor)operand[0];
                if (factor1.ftype == Factor.FactorType.ARRAY)
                {
                    object index = stack.Pop();
                    string name = factor1.name.ToString();
                    SymbolDef def1 = null;
                    if (global.ContainsKey(name))
                    {
                        def1 = global[name];
                    }
                    else
                    {
                        logger.error(p, StageName, "IP007", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP007: {1}", p,
                            logger.getMessage("IP007"));
                        return ERROR;
                    }
                    if (def1.value is List<object>)
                    {
                        object[] arr = ((List<object>)def1.value).ToArray();
                        stack.Push(arr[(int)index]);
                    }
                    else if (def1.value is Dictionary<object, object>)
                    {
                        Dictionary<object, object> dict = (Dictionary<object, object>)def1.value;
                        stack.Push(dict[index]);
                    }
                    else if (def1.value is object[])
                    {
                        object[] dict = (object[])def1.value;
                        stack.Push(dict[(int)index]);
                    }
                    else if (def1.value is Hashtable)
                    {
                        Hashtable dict = (Hashtable)def1.value;
                        stack.Push(dict[index]);
                    }
                    else if (def1.value is List<DataTable>)
                    {
                        List<DataTable> tlist = (List<DataTable>)def1.value;
                        stack.Push(tlist[(int)index]);
                    }
                    else
                    {
                        // The fallback expects a Factor wrapping a list, a dictionary or an
                        // object[]; any other value makes a cast throw.
                        Factor factor = (Factor)def1.value;
                        if(factor.value is List<object>)
                        {
                            object[] arr = ((List<object>)factor.value).ToArray();
                            stack.Push(arr[(int)index]);
                        } else if(factor.value is Dictionary<object,object>)
                        {
                            Dictionary<object, object> dict = (Dictionary<object, object>)factor.value;
                            stack.Push(dict[index]);
                        }
                        else
                        {
                            object[] arr = (object[])factor.value;
                            stack.Push(arr[(int)index]);
                        }
                    }
                }
                else
                {
                    string name = factor1.name.ToString();
                    if (global.ContainsKey(name))
                    {
                        // Operand {factor, 0}: plain value load, with a Factor value unwrapped.
                        if (operand.Length == 2 && operand[1] is Int32 && (Int32)operand[1] == 0)
                        {
                            SymbolDef def = global[name];
                            if(def.value is Factor)
                            {
                                Factor x = (Factor)def.value;
                                stack.Push(x.value);
                            } else
                            {
                                stack.Push(def.value);
                            }
                        }
                        else 
                        {
                            // Without that 0 the definition is duplicated, its value set to the
                            // class from info or a new empty ClassClass, and the SymbolDef itself
                            // is pushed; cSTS stores such a SymbolDef as a whole entry.
                            SymbolDef def = global[name].Dup();
                            if (def.info != null && def.info is ClassClass)
                                def.value = def.info;
                            else
                                def.value = new ClassClass(null,"");

                            stack.Push(def);
                        }
                    }
                    else
                    {
                        logger.error(p, StageName, "IP007", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP007: {1}", p,
                            logger.getMessage("IP007"));
                        return ERROR;
                    }
                }
            }
            else
            {
                string name = (string)operand[0];
                if (global.ContainsKey(name))
                {
                    SymbolDef def = global[name];
                    // Arrays and hashes are pushed like scalars; other types push a ClassClass taken
                    // from info, or a new empty one.
                    if (def.type == SymbolTable.SCALAR)
                        stack.Push(def.value);
                    else if (def.type == SymbolTable.ARRAY || def.type == SymbolTable.HASH)
                        stack.Push(def.value);
                    else  // object)
                    {
                        // Dup leaves the stored definition unchanged while the copy carries the
                        // class object.
                        def = global[name].Dup();
                        if (def.info != null && def.info is ClassClass)
                            def.value = def.info;
                        else
                            def.value = new ClassClass(null, "");
                        // LDS class, 1 (a constructor) makes a new object of the class.
                        if (operand.Length > 1)
                            def.value = ((ClassClass)def.value).NewObject(c => global.ContainsKey(c) ? global[c].info as ClassClass : null);
                        // The class is pushed, or with a second operand a fresh instance from
                        // NewObject, whose resolver finds other classes by name among globals
                        // whose info is a ClassClass.
                        stack.Push(def.value);
                    }
                }
                else
                {
                    logger.error(p, StageName, "IP007", name);
                    FatalErrorMessage = string.Format("{0:0####}: IP007: {1}", p,
                        logger.getMessage("IP007"));
                    return ERROR;
                }
            }
            return OK;
        }

        /// <summary>
        /// Pops the right operand, then the left, and pushes a bool for the comparison code in
        /// operand[0].
        /// </summary>
        private int cCmp(object[] operand, int p)
        {
            int comp = (int)operand[0];
            object o1 = stack.Pop();
            object o0 = stack.Pop();

            // Two bools support only EQ and NE; any other code returns ERROR without setting a
            // message.
            if (o1 is bool && o0 is bool)
            {
                bool b1 = (bool)o1;
                bool b0 = (bool)o0;

                switch (comp)
                {
                    case CMP_EQ:
                        {
                            stack.Push(b0 == b1);
                            break;
                        }
                    case CMP_NE:
                        {
                            stack.Push(!(b0 == b1));
                            break;
                        }
                    default:
                        return ERROR;
                }

                return OK;
            }

            // Two strings are compared with EQ or NE, as the branch instructions compare them.
            if (o1 is string && o0 is string && (comp == CMP_EQ || comp == CMP_NE))
            {
                stack.Push(((string)o0 == (string)o1) == (comp == CMP_EQ));
                return OK;
            }

            // Numbers are compared by subtracting them and checking the sign, so 3 CMP_LT 5 gives
            // -2 < 0, which is true. Ordered string comparisons and mixed non-numeric pairs make
            // arithOpr return null, which leads to IP020.
            o1 = arithOpr(o0, o1, Interpreter.SUB, p);
            // The difference keeps the operands' type: int minus int is an int, anything with a
            // double is a double, and the sign is read the same way for both. For 2.5 CMP_GE 2.5
            // the difference is 0.0 and the result is true.
            if (o1 is Int32)
            {
                Int32 i = (Int32)o1;
                switch (comp)
                {
                    case CMP_EQ:
                        {
                            stack.Push(i == 0);
                            break;
                        }
                    case CMP_NE:
                        {
                            stack.Push(!(i == 0));
                            break;
                        }
                    case CMP_LT:
                        {
                            stack.Push(i < 0);
                            break;
                        }
                    case CMP_GE:
                        {
                            stack.Push(i >= 0);
                            break;
                        }
                    case CMP_GT:
                        {
                            stack.Push(i > 0);
                            break;
                        }
                    case CMP_LE:
                        {
                            stack.Push(i <= 0);
                            break;
                        }
                    default:
                        {
                            logger.error(p, StageName, "IP021", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP021: {1}", p,
                                logger.getMessage("IP021"));
                            return ERROR;
                        }
                }
            }
            else if (o1 is double)
            {
                double d = (double)o1;
                switch (comp)
                {
                    case CMP_EQ:
                        {
                            stack.Push(d == 0.0);
                            break;
                        }
                    case CMP_NE:
                        {
                            stack.Push(!(d == 0.0));
                            break;
                        }
                    case CMP_LT:
                        {
                            stack.Push(d < 0.0);
                            break;
                        }
                    case CMP_GE:
                        {
                            stack.Push(d >= 0.0);
                            break;
                        }
                    case CMP_GT:
                        {
                            stack.Push(d > 0.0);
                            break;
                        }
                    case CMP_LE:
                        {
                            stack.Push(d <= 0.0);
                            break;
                        }
                    default:
                        {
                            logger.error(p, StageName, "IP021", "");
                            FatalErrorMessage = string.Format("{0:0####}: IP021: {1}", p,
                                logger.getMessage("IP021"));
                            return ERROR;
                        }
                }
            }
            else
            {
                // A null difference means arithOpr rejected the operands; IP020 follows its IP013
                // message.
                logger.error(p, StageName, "IP020", "");
                FatalErrorMessage = string.Format("{0:0####}: IP020: {1}", p,
                    logger.getMessage("IP020"));
                return ERROR;
            }

            return OK;
        }

        /// <summary>
        /// SETL replaces the stack top. A Factor operand pushes the named variable's stored value
        /// (locals first, then globals) without unwrapping, and a missing name returns ERROR before
        /// anything is popped; any other operand is pushed as a constant.
        /// </summary>
        private int cSETL(object[] operand)
        {
            if (operand[0] is Factor)
            {
                Factor factor1 = (Factor)operand[0];
                string name = factor1.name.ToString();
                SymbolDef def = getSymbolDef(name, true);
                if (def == null)
                {
                    return Interpreter.ERROR;
                }
                // The stack must hold a value, otherwise Pop throws and execute reports ERROR.
                stack.Pop();
                stack.Push(def.value);
            }
            else
            {
                stack.Pop();
                stack.Push(operand[0]);
            }
            return OK;
        }

        /// <summary>
        /// SETS works like SETL but looks only in the global table for a Factor operand.
        /// </summary>
        private int cSETS(object[] operand)
        {
            string name;
            SymbolDef def = null;
            if (operand[0] is Factor)
            {
                Factor factor1 = (Factor)operand[0];
                name = factor1.name.ToString();
                if (global.ContainsKey(name))
                {
                    def = global[name];
                    stack.Pop();
                    stack.Push(def.value);
                }
                else
                {
                    return Interpreter.ERROR;
                }
            }
            else
            {
                stack.Pop();
                stack.Push(operand[0]);
            }
            return OK;
        }

        /// <summary>
        /// Stores the popped value, or the peeked one for PEEKL, into the variable named by
        /// operand[0], whose Factor may carry an array index, a hash key or a list index. Existing
        /// variables are found innermost scope first, then globals; read-only targets give IP008
        /// and missing containers IP009.
        /// </summary>
        private int cSTL(Instruction inst, int p, bool peek = false)
        {
            if (this.stack.Count == 0)
            {
                logger.error(p, StageName, "IP017", "");
                FatalErrorMessage = string.Format("{0:0####}: IP017: {1}", p,
                    logger.getMessage("IP017"));
                return Interpreter.ERROR;
            }

            // A "$dummy" target stores nothing and leaves the value on the stack.
            if (inst.operand[0].Equals("$dummy"))
            {
                return OK;
            }

            object o = (peek)? this.stack.Peek() : this.stack.Pop();
            SymbolDef def;

            Factor factor1;
            // A plain name is wrapped in a Factor built from the value's type, so the name and
            // element kind are read the same way for both operand forms.
            if ((inst.operand[0] is Factor))
                factor1 = (Factor)inst.operand[0];
            else
            {
                factor1 = new Factor(logger, 0);
                if(o == null)
                    factor1.wrap((string)inst.operand[0], (Type)null, false, inst.lineNo);
                else
                    factor1.wrap((string)inst.operand[0], o.GetType(), false, inst.lineNo);
            }

            string name = factor1.name.ToString();
            int index = -1;

            if (factor1.ftype == Factor.FactorType.ARRAY)
            {
                // For array stores the index is the factor's value as a boxed int, and the
                // variable's value must be an object[].
                index = (int)factor1.value;
                int found = containsSymbolDef(name, true);
                if (found == FOUND_GLOBAL)
                {
                    def = global[name];
                    if (!def.readOnly)
                    {
                        object[] ary = (object[])def.value;
                        ary[index] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else if (found >= 0)
                {
                    def = local[found][name];
                    if (!def.readOnly)
                    {
                        object[] ary = (object[])def.value;
                        ary[index] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else
                {
                    // The detail passed to the log is the search result, -1.
                    logger.error(p, StageName, "IP009", found.ToString());
                    FatalErrorMessage = string.Format("{0:0####}: IP009: {1}", p,
                        logger.getMessage("IP009"));
                    return ERROR;
                }
            }
            else if (factor1.ftype == Factor.FactorType.HASH)
            {
                // For hash stores the key is the factor's value and the variable's value must be a
                // Dictionary<object, object>; a missing hash returns ERROR without a message.
                object key = factor1.value;
                string hashName = factor1.name.ToString();
                int found = containsSymbolDef(hashName, true);
                if (found == FOUND_GLOBAL)
                {
                    def = global[hashName];
                    if (!def.readOnly)
                    {
                        Dictionary<object, object> dict = (Dictionary<object, object>)def.value;
                        dict[key] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", "Hash name: " + hashName);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else if (found >= 0)
                {
                    def = local[found][hashName];
                    if (!def.readOnly)
                    {
                        Dictionary<object, object> dict = (Dictionary<object, object>)def.value;
                        dict[key] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", "Hash name: " + hashName);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else
                {
                    return ERROR;
                }
            }
            else if (factor1.ftype == Factor.FactorType.LIST)
            {
                // The list index is parsed from the text of the factor's value, so "2" and 2 both
                // select element 2; an index outside the list throws.
                int index1 = Int32.Parse(factor1.value.ToString());
                string listName = factor1.name.ToString();
                int found = containsSymbolDef(listName, true);
                if (found == FOUND_GLOBAL)
                {
                    def = global[listName];
                    if (!def.readOnly)
                    {
                        List<object> lst = (List<object>)def.value;
                        lst[index1] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", "List name: " + listName);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else if (found >= 0)
                {
                    def = local[found][listName];
                    if (!def.readOnly)
                    {
                        List<object> lst = (List<object>)def.value;
                        lst[index1] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", "List name: " + listName);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else
                {
                    logger.error(p, StageName, "IP009", "");
                    FatalErrorMessage = string.Format("{0:0####}: IP009: {1}", p,
                        logger.getMessage("IP009"));
                    return ERROR;
                }
            }
            else
            {
                // A scalar is stored where it is found, a local or a global, unless it is
                // read-only (IP008); a new one is created in the innermost scope.
                int found = this.containsSymbolDef(name, false);
                if (found >= 0)
                {
                    def = local[found][name];
                    if (!def.readOnly)
                    {
                        def.value = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
                else if (global.ContainsKey(name))
                {
                    if (global[name].readOnly)
                    {
                        logger.error(p, StageName, "IP008", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                    global[name].value = o;
                }
                else
                {
                    def = new SymbolDef();
                    if (!def.readOnly)
                    {
                        def.value = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                    Factor factor;
                    if (inst.operand[0] is Factor)
                    {
                        factor = (Factor)inst.operand[0];
                    }
                    else
                    {
                        factor = new Factor(logger, 0);
                        factor.wrap((string)inst.operand[0], typeof(object), false, 0);
                    }
                    string newName = factor.name.ToString();
                    // A new variable needs an open scope: with none, CurrentLocal is null, the
                    // assignment throws and execute reports ERROR.
                    this.CurrentLocal[newName] = def;
                }
            }
            return OK;
        }

        /// <summary>
        /// Stores the popped value, or the peeked one for PEEKS, into the global table. Array, hash
        /// and list targets update an element of an existing global; a scalar replaces the value of
        /// an existing global or creates a new SCALAR one.
        /// </summary>
        private int cSTS(Instruction inst, int p, bool peek = false)
        {
            if (this.stack.Count == 0)
            {
                logger.error(p, StageName, "IP016", " Line=" + inst.lineNo.ToString());
                FatalErrorMessage = string.Format("{0:0####}: IP016: {1}", p,
                    logger.getMessage("IP016"));
                return Interpreter.ERROR;
            }

            // The "$dummy" test applies only to a Factor operand and runs before the pop, so the
            // value stays on the stack.
            if (inst.operand[0] is Factor && ((Factor)inst.operand[0]).name.ToString().Equals("$dummy"))
            {
                return OK;
            }

            object o = (peek) ? this.stack.Peek() : this.stack.Pop();
            Factor factor1;
            if ((inst.operand[0] is Factor))
                factor1 = (Factor)inst.operand[0];
            else
            {
                factor1 = new Factor(logger, 0);
                factor1.wrap((string)inst.operand[0], (o == null) ? null : o.GetType(), true, inst.lineNo);
            }

            SymbolDef def;

            string name = factor1.name.ToString();
            int index = -1;
            // An array target is recognised by the factor's type object[]; an index equal to or
            // past the length gives IP012, a read-only array IP010 and a missing one IP011.
            if (factor1.type != null && factor1.type == typeof(object[]))
            {
                index = (int)factor1.value;
                if (global.ContainsKey(name))
                {
                    def = global[name];
                    if (!def.readOnly)
                    {
                        object[] ary = (object[])def.value;
                        if (index < ary.Length)
                        {
                            ary[index] = o;
                        }
                        else
                        {
                            logger.error(p, StageName, "IP012", name);
                            FatalErrorMessage = string.Format("{0:0####}: IP012: {1}", p,
                                logger.getMessage("IP012"));
                            return ERROR;
                        }
                    }
                    else
                    {
                        logger.error(p, StageName, "IP010", name);
                        FatalErrorMessage = string.Format("{0:0####}: IP010: {1}", p,
                            logger.getMessage("IP010"));
                        return ERROR;
                    }
                }
                else
                {
                    logger.error(p, StageName, "IP011", name);
                    FatalErrorMessage = string.Format("{0:0####}: IP011: {1}", p,
                        logger.getMessage("IP011"));
                    return ERROR;
                }
            }
            else if (factor1.ftype == Factor.FactorType.HASH)
            {
                object key = factor1.value;
                string hashName = factor1.name.ToString();
                // A missing hash stores nothing and still returns OK, after the value has been
                // popped.
                if (global.ContainsKey(hashName))
                {
                    def = global[hashName];
                    if (!def.readOnly)
                    {
                        Dictionary<object, object> dict = (Dictionary<object, object>)def.value;
                        dict[key] = o;
                    }
                    else
                    {
                        logger.error(p, StageName, "IP008", hashName);
                        FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                            logger.getMessage("IP008"));
                        return ERROR;
                    }
                }
            }
            else if (factor1.ftype == Factor.FactorType.LIST)
            {
                int index1 = Int32.Parse(factor1.value.ToString());
                string listName = factor1.name.ToString();
                if (global.ContainsKey(listName))
                {
                    def = global[listName];
                    if (!def.readOnly)
                    {
                        List<object> lst = (List<object>)def.value;
                        lst[index1] = o;
                    }
                    else
                    {
                        // For lists a read-only target is reported as IP011.
                        logger.error(p, StageName, "IP011", listName);
                        FatalErrorMessage = string.Format("{0:0####}: IP011: {1}", p,
                            logger.getMessage("IP011"));
                        return ERROR;
                    }
                }
            }
            else if (global.ContainsKey(name))
            {
                def = global[name];
                // A SymbolDef value, such as the class definition pushed by LDS, replaces the
                // whole global entry; this test comes before the read-only check.
                if (o is SymbolDef)
                        global[name] = (SymbolDef)o;
                else if (!def.readOnly)
                {
                    def.value = o;
                }
                else
                {
                    logger.error(p, StageName, "IP008", name);
                    FatalErrorMessage = string.Format("{0:0####}: IP008: {1}", p,
                        logger.getMessage("IP008"));
                    return ERROR;
                }
            }
            else if (o is SymbolDef)
            {
                global[name] = (SymbolDef)o;
            }
            else
            {
                // A new global is created as a SCALAR holding the value.
                def = new SymbolDef();
                def.value = o;
                def.type = SymbolTable.SCALAR;
                global[name] = def;
            }
            return OK;
        }

        /// <summary>
        /// Declares a variable in the innermost scope and stores the popped value in it. It fails
        /// with IP017 on an empty stack, IP023 with no scope and IP024 when the innermost scope
        /// already has the name; outer scopes and globals of the same name are shadowed, not
        /// changed.
        /// </summary>
        private int cSTB(Instruction inst, int p, bool peek = false)
        {
            if (this.stack.Count == 0)
            {
                logger.error(p, StageName, "IP017", "");
                FatalErrorMessage = string.Format("{0:0####}: IP017: {1}", p,
                    logger.getMessage("IP017"));
                return Interpreter.ERROR;
            }

            if (local.Count == 0)
            {
                logger.error(p, StageName, "IP023", "");
                FatalErrorMessage = string.Format("{0:0####}: IP023: {1}", p,
                        logger.getMessage("IP023"));
                return Interpreter.ERROR;
            }

            object o = (peek) ? this.stack.Peek() : this.stack.Pop();
            SymbolDef def;

            Factor factor1;
            if ((inst.operand[0] is Factor))
            {
                factor1 = (Factor)inst.operand[0];
                // The operand Factor belongs to the instruction, so its value is overwritten on
                // every run of this STB.
                factor1.value = o;
            }
            else
            {
                factor1 = new Factor(logger, 0);
                if (o == null)
                    factor1.wrap((string)inst.operand[0], (Type)null, false, inst.lineNo);
                else
                {
                    factor1.wrap((string)inst.operand[0], o.GetType(), false, inst.lineNo);
                    factor1.value = o;
                }
            }

            string name = factor1.name.ToString();

            int top = local.Count - 1;
            if ((this.local[top]).ContainsKey(name))
            {
                logger.error(p, StageName, "IP024", "");
                FatalErrorMessage = string.Format("{0:0####}: IP024: {1}", p,
                        logger.getMessage("IP024"));
                return Interpreter.ERROR;
            }

            // "$dummy" is tested after the value was popped, so the value is dropped and nothing
            // is declared.
            if (inst.operand[0].Equals("$dummy"))
            {
                return OK;
            }

            def = new SymbolDef();
            def.value = factor1.value;

            this.CurrentLocal.Add(name, def);
            return OK;
        }

        /// <summary>
        /// A global FUNCTION or SUB holds its .NET target in info: info[0] is {type name, method
        /// name} and info[1] the parameter dictionary, and doMethod runs it at once and pushes any
        /// result. A global of another type gives IP002; a name that is no global is called as a
        /// static method taking one string.
        /// </summary>
        private int cCall(Instruction inst, int p)
        {
            SymbolDef def;
            string name = (string)inst.operand[0];

            if (global.ContainsKey(name))
            {
                called.Push(p + 1);
                def = global[name];
                if (def.type != SymbolTable.FUNCTION)
                {
                    if (def.type != SymbolTable.SUB)
                    {
                        logger.error(0, StageName, "IP002", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP002: {1}", p,
                            logger.getMessage("IP002"));
                        return Interpreter.ERROR;
                    }
                }

                def = global[name];
                List<object> info = (List<object>)def.info;
                object[] target = (object[])info[0];
                Dictionary<string, object> parameters = (Dictionary<string, object>)info[1];
                doMethod(target, parameters);
            }
            else
            {
                doMethod(inst.operand);
            }
            return OK;
        }

        /// <summary>
        /// Operand layout: [0] member name, [1] ParamList (only its Count is used), [2] receiver
        /// variable name, [3] type name, [4] INVOKE_* code. Arguments are popped with the first
        /// argument deepest. A script-class receiver reads or writes a field at once or jumps to
        /// the member's code; a .NET receiver, or a type when there is no receiver, is called
        /// through reflection and the result pushed.
        /// </summary>
        private int cInvoke(object[] operand, ref int ip, ref bool no_increment, int p)
        {
            object invoker = null;
            no_increment = false;
            string name = "";

            if (operand.Length > 0)
                name = (string)operand[0];

            Factor.ParamList prmList = null;
            if (operand.Length > 1)
                prmList = operand[1] as Factor.ParamList;

            string refName = "";
            int found;
            if (operand.Length > 2 && operand[2] != null)
            {
                refName = operand[2] as string;
                
                // The receiver is looked up as other names are: the innermost scope that holds
                // it wins, and a global only when no scope does.
                found = containsSymbolDef(refName, true);
                if (found == FOUND_GLOBAL)
                {
                    invoker = global[refName].value;
                }
                else if (found >= 0)
                {
                    invoker = local[found][refName].value;
                }
            }

            string assyName = "";
            // When operand[2] is set it is also taken as the type name, so a receiver name that
            // matches no variable is tried as a type.
            if (operand.Length > 3)
            {
                if (operand[2] != null)
                {
                    assyName = operand[2] as string;
                }
                else if (operand[3] != null)
                {
                    assyName = operand[3] as string;
                }
            }

            // Built on the first INVOKE only; later changes to NAMESPACE globals do not reach it.
            if (refs == null)
            {
                refs = new Dictionary<string,SymbolDef>();
                foreach (string key  in global.Keys)
                {
                    if (global[key].type == SymbolTable.NAMESPACE)
                    {
                        refs.Add(key, global[key]);
                    }
                }
            }

            int argCount = (prmList == null) ? 0 : prmList.Count;
            object[] prm = new object[argCount];
            if (argCount > 0)
            {
                for (int i = 0; i < argCount; i++)
                {
                    prm[argCount - i - 1] = stack.Pop();
                }
            }

            BindingFlags meth = BindingFlags.InvokeMethod; // default
            if (operand.Length > 4 && operand[4] != null && operand[4] is int)
            {
                switch ((int)operand[4])
                {
                    case INVOKE_METHOD:
                        meth = BindingFlags.InvokeMethod;
                        break;
                    case INVOKE_GET_PROP:
                        meth = BindingFlags.GetProperty;
                        break;
                    case INVOKE_SET_PROP:
                        meth = BindingFlags.SetProperty;
                        break;
                    case INVOKE_GET_FIELD:
                        meth = BindingFlags.GetField;
                        break;
                    case INVOKE_NEW:
                        meth = BindingFlags.CreateInstance;
                        break;
                    default:
                        break;
                }
            }

            object val = null;

            if (invoker != null)
            {
                if (invoker is ClassClass)
                {
                    ClassItem def = null;
                    ClassClass cc = (ClassClass)invoker;

                    // A property read falls back to a field, and so does a property write;
                    // INVOKE_NEW finds no class item and ends with IP015.
                    switch (meth)
                    {
                        case BindingFlags.InvokeMethod:
                            def = cc.getClassItem(name, ClassItemType.METHOD_F);
                            break;
                        case BindingFlags.GetProperty:
                            def = cc.getClassItem(name, ClassItemType.GET_PROP);
                            if (def == null)
                                def = cc.getClassItem(name, ClassItemType.GET_FIELD);
                            break;
                        case BindingFlags.SetProperty:
                            def = cc.getClassItem(name, ClassItemType.SET_PROP);
                            if (def == null)
                                def = cc.getClassItem(name, ClassItemType.GET_FIELD);
                            break;
                        case BindingFlags.GetField:
                            def = cc.getClassItem(name, ClassItemType.GET_FIELD);
                            break;
                        default:
                            break;
                    }
                    if(def != null)
                    {
                        // Fields are read or written directly: a write takes prm[0], and the new
                        // value is also the result.
                        if (def.ItemType == ClassItemType.GET_FIELD)
                        {
                            if (meth == BindingFlags.SetProperty)
                                def.Value = prm[0];
                            val = def.Value;
                        }
                        else
                        {
                            // Methods and properties run as script code: the arguments are pushed
                            // back in order, the return address goes on the call stack and the
                            // object goes on top, so the member's code finds arg1 to argN with obj
                            // above them. branch is set and nothing is pushed here.
                            foreach(object o in prm)
                            {
                                stack.Push(o);
                            }
                            called.Push(ip + 1);
                            stack.Push(invoker);
                            ip = def.Address;
                            no_increment = true;
                        }
                    } else
                    {
                        logger.error(p, StageName, "IP015", "");
                        FatalErrorMessage = string.Format("{0:0####}: IP015: {1}", p,
                            logger.getMessage("IP015"));
                        return Interpreter.ERROR;
                    }
                }
                else // .NET class
                {
                    // .NET objects are called on the instance; OptionalParamBinding lets a call
                    // leave out parameters that have default values.
                    val = invoker.GetType().InvokeMember(name, meth | BindingFlags.OptionalParamBinding, Type.DefaultBinder, invoker, prm);
                }
            }

            else // invoker is null
            {
                // With no type name, the member name is looked up among the program's imports to
                // find one.
                if(assyName == "")
                {
                    string s = il.FindImportName(name);
                    if (s != null)
                        assyName = s;
                }
                Type ty = Type.GetType(assyName);
                if(ty == null)
                {
                    // A name GetType cannot resolve is tried again inside the nbasic namespace.
                    ty = Type.GetType("nbasic." + assyName);
                }
                try
                {
                    val = ty.InvokeMember(name, meth | BindingFlags.OptionalParamBinding, Type.DefaultBinder, null, prm);
                }
                catch (MissingMethodException)
                {
                    // A MissingMethodException is retried as a static field read, so a public
                    // static field can be read with the same syntax as a call.
                    meth = System.Reflection.BindingFlags.GetField;
                    val = ty.InvokeMember(name, meth, Type.DefaultBinder, null, prm);
                }
            }

            // Only when no jump happened is the result pushed; after a jump the member's code
            // produces it.
            if (!no_increment)
                stack.Push(val);

            return OK;
        }

        /// <summary>
        /// The iterated object is popped and not pushed back, so it must be kept elsewhere and
        /// loaded again for every step.
        /// </summary>
        private void cEnum(object[] operand)
        {
            int funcCode = (int)operand[0];

            switch (funcCode)
            {
                case ENUM_NEXT:
                    {
                        IEnumerator enumerator;
                        // An IntRange advances through its shared cursor; anything else must
                        // already be an IEnumerator, or the cast throws.
                        if (this.stack.Peek() is IntRange)
                        {
                            var irange = (IntRange)this.stack.Pop();
                            enumerator = irange.GetEnumerator();
                        }
                        else
                        {
                            enumerator = (IEnumerator)stack.Pop();
                        }
                        if (enumerator.MoveNext())
                        {
                            stack.Push(enumerator.Current);
                        }
                        else
                        {
                            // null marks the end, so an element that is null looks like the end of
                            // the collection.
                            stack.Push(null);
                        }
                        break;
                    }
                case ENUM_RESET:
                    {
                        // What ENUM_NEXT steps, a range or an IEnumerator, goes back to its
                        // start; any other collection gives a new enumerator, which starts there.
                        object eo = stack.Pop();
                        if (eo is IntRange)
                            ((IntRange)eo).Reset();
                        else
                            ((eo as IEnumerator) ?? ((IEnumerable)eo).GetEnumerator()).Reset();
                        break;
                    }
                case ENUM_RANGE:
                    {
                        // End is on top and start below: pushing 1 then 10 gives the inclusive
                        // range 1 to 10.
                        int end = (int)stack.Pop();
                        int start = (int)stack.Pop();
                        IntRange irange = new IntRange(start, end);
                        stack.Push(irange);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Collection operations: operand[0] chooses list or hash, operand[1] the operation. Except
        /// for COLL_NEW, the collection is popped from the top first and the operation's index, key
        /// or value comes from below it.
        /// </summary>
        private void cColl(object[] operand)
        {
            int funcCode = (int)operand[0];
            int opcode = (int)operand[1];
            List<object> arr;
            int index;
            object value, x;

            if (funcCode == COLL_LIST) // List
            {
                arr = new List<object>();
                x = null;
                if (opcode != COLL_NEW)
                {
                    x = stack.Pop();

                    // An object[] is copied into a new list, so changes reach the array only where
                    // copied back (COLL_SET); a List<object> is used directly and changed in
                    // place.
                    if (x is object[])
                        arr.AddRange((object[])x);
                    else
                        arr = (List<object>)x;
                }

                switch (opcode)
                {
                    case COLL_GET:
                        {
                            // The index sits under the list: with 2 under the list, list[2] is
                            // pushed.
                            index = (int)stack.Pop();
                            stack.Push(arr[index]);
                            break;
                        }
                    case COLL_KEYS:
                        {
                            break;
                        }
                    case COLL_SET:
                        {
                            // Stack order from bottom to top is value, index, list.
                            index = (int)stack.Pop();
                            value = stack.Pop();
                            arr[index] = value;
                            if (x is object[])
                            {
                                object[] arg = (object[])x;
                                for (int i = 0; i < arg.Length; i++)
                                {
                                    arg[i] = arr[i];
                                }
                            }
                            break;
                        }
                    case COLL_LENGTH:
                        {
                            stack.Push(arr.Count);
                            break;
                        }
                    case COLL_CONTAINS:
                        {
                            break;
                        }
                    case COLL_ADD:
                        {
                            value = stack.Pop();
                            arr.Add(value);
                            break;
                        }
                    case COLL_ADD_RANGE:
                        {
                            // operand[2], when set, supplies the elements to append; otherwise an
                            // object[] is popped.
                            if (operand[2] != null)
                            {
                                arr.AddRange((object[])operand[2]);
                            }
                            else
                            {
                                value = stack.Pop();
                                arr.AddRange((object[])value);
                            }
                            break;
                        }
                    case COLL_REMOVE:
                        {
                            value = stack.Pop();
                            // Removes the first element equal to the value, if there is one.
                            arr.Remove(value);
                            break;
                        }
                    case COLL_CLEAR:
                        {
                            arr.Clear();
                            break;
                        }
                    case COLL_NEW:
                        {
                            // A new list is pushed, filled first from operand[2] when set.
                            if (operand[2] != null)
                                arr.AddRange((object[])operand[2]);
                            stack.Push(arr);
                            break;
                        }
                    default:
                        break;
                }
            }
            else if (funcCode == COLL_HASH) // hash collection
            {
                Dictionary<object, object> dict =
                    new Dictionary<object, object>();
                if (opcode != COLL_NEW)
                {
                    // The value popped must be a Dictionary<object, object>, or the cast throws.
                    dict = (Dictionary<object, object>) stack.Pop();
                }
                switch (opcode)
                {
                    case COLL_GET:
                        {
                            // A missing key throws KeyNotFoundException.
                            object key = stack.Pop();
                            stack.Push(dict[key]);
                            break;
                        }
                    case COLL_KEYS:
                        {
                            // The key collection pushed is a live view, so later changes to the
                            // dictionary show through it.
                            stack.Push(dict.Keys);
                            break;
                        }
                    case COLL_SET:
                        {
                            object key = stack.Pop();
                            value = stack.Pop();
                            dict[key] = value;
                            break;
                        }
                    case COLL_LENGTH:
                        {
                            stack.Push(dict.Count);
                            break;
                        }
                    case COLL_CONTAINS:
                        {
                            object key = stack.Pop();
                            stack.Push(dict.ContainsKey(key));
                            break;
                        }
                    case COLL_ADD:
                        {
                            object key = stack.Pop();
                            value = stack.Pop();
                            // Add throws when the key exists; COLL_SET overwrites instead.
                            dict.Add(key, value);
                            break;
                        }
                    case COLL_ADD_RANGE:
                        {
                            break;
                        }
                    case COLL_REMOVE:
                        {
                            object key = stack.Pop();
                            dict.Remove(key);
                            break;
                        }
                    case COLL_CLEAR:
                        {
                            dict.Clear();
                            break;
                        }
                    case COLL_NEW:
                        {
                            // The new dictionary copies operand[2]'s entries, so the operand's
                            // dictionary is not shared.
                            if (operand[2] != null)
                            {
                                Dictionary<object, object> p = (Dictionary<object, object>)operand[2];
                                foreach(object key in p.Keys)
                                {
                                    dict.Add(key, p[key]);
                                }
                            }
                            stack.Push(dict);
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Declare global storage
        /// </summary>
        private int cGSYM(object[] operand)
        {
            string name = (string)operand[0];

            // Redeclaring a global returns ERROR without a message.
            if (global.ContainsKey(name))
                return Interpreter.ERROR;

            if (operand[1] is SymbolDef)
            {
                SymbolDef def = (SymbolDef)operand[1];
                // A SymbolDef of type ARRAY holds the size as its value, replaced here by an
                // object[] of that size; the definition object from the operand is stored as the
                // global itself.
                if (def.type == SymbolTable.ARRAY)
                {
                    int sz = Int32.Parse(def.value.ToString());
                    def.value = new object[sz];
                }
                global.Add(name, def);
            }
            else
            {
                SymbolDef def = new SymbolDef();
                // A non-zero int operand declares an array of that size, so GSYM "a", 10 makes
                // object[10]; an int 0 takes the next branch and declares a scalar holding 0.
                if (operand.Length >= 2 && operand[1] is Int32 && (Int32)operand[1] != 0)
                {
                    int sz = Int32.Parse(operand[1].ToString());
                    def.value = new object[sz];
                }
                else if(operand.Length >= 2)
                {
                    def.value = operand[1];
                    if (operand.Length >= 3)
                    {
                        // Flag bits: 1 makes the variable read-only, 2 marks it as system; 3 sets
                        // both.
                        def.readOnly = (((int)operand[2] & 1) == 0) ? false : true;
                        def.system = (((int)operand[2] & 2) == 0) ? false : true;
                    }
                } 
                else
                {
                    return Interpreter.ERROR;
                }
                global.Add(name, def);
            }
            return OK;
        }

        /// <summary>
        /// Declare local storage
        /// </summary>
        private int cLSYM(object[] operand)
        {
            string name = (string)operand[0];
            // Declaring with no scope open first creates an outermost scope.
            if (local.Count == 0)
            {
                local.Add(new SymbolTable());
            }
            if (local[local.Count - 1].ContainsKey(name))
            {
                return Interpreter.ERROR;
            }

            SymbolDef def = new SymbolDef();
            if (operand[1] is SymbolDef)
            {
                // Each run of the declaration (a call of its Sub) gets its own variable; an ARRAY
                // definition holds its size, as in GSYM.
                def = ((SymbolDef)operand[1]).Dup();
                if (def.type == SymbolTable.ARRAY)
                    def.value = new object[Int32.Parse(def.value.ToString())];
            }
            else if (operand.Length >= 2 && operand[1] is Int32 && (Int32)operand[1] != 0)
            {
                // Same encoding as GSYM: a non-zero int makes an array of that size, 0 a scalar
                // holding 0.
                int sz = Int32.Parse(operand[1].ToString());
                def.value = new object[sz];
            }
            else if (operand.Length >= 2)
            {
                def.value = operand[1];
                if(operand.Length >= 3)
                {
                    def.readOnly = (((int)operand[2] & 1) == 0) ? false : true;
                    def.system = (((int)operand[2] & 2) == 0) ? false : true;
                }
            }
            else
            {
                return Interpreter.ERROR;
            }
            local[local.Count - 1].Add(name, def);
            return OK;
        }

        /// <summary>
        /// Subroutine call. operand[0] is an address or a name, operand[1] the address RET returns
        /// to (-1 when absent), and operand[2] a Factor whose name replaces the name. A direct
        /// address or a variable holding an address pushes operand[1] as the return address; a
        /// routine found only in the compiler's symbol list pushes the next address instead.
        /// </summary>
        private int cBRS(Instruction inst, ref int p, ref bool no_increment)
        {
            int srcaddr = (inst.operand.Length > 1) ? (int)inst.operand[1] : -1;
            int destaddr = -1;
            string symbol = "";
            if (inst.operand[0] is int)
            {
                destaddr = (int)inst.operand[0];
            }
            else
            {
                symbol = (string)inst.operand[0];
            }

            if (inst.operand.Length > 2)
            {
                Factor factor = (Factor)inst.operand[2];
                symbol = factor.name.ToString();
            }

            if (destaddr >= 0)
            {
                p = destaddr;
                called.Push(srcaddr);
            }
            else
            {
                // Locals are searched first, so a local variable can hold the address to call; its
                // addr field is the target.
                SymbolDef sd = getSymbolDef(symbol, true);
                int n = RefSymbol.findName(il.symbolList, symbol);

                if (sd == null)
                {
                    if (global.ContainsKey(symbol))
                    {
                        sd = global[symbol];
                        p = sd.addr;
                        called.Push(p);
                    } else if (n >= 0)
                    {
                        // The return address is the instruction after this BRS, and the target is
                        // the routine's location.
                        called.Push(p + 1);
                        p = il.symbolList[n].location;
                    }
                    else
                    {
                        // IP002 when the name is neither a variable nor a routine.
                        logger.error(p, StageName, "IP002", symbol);
                        FatalErrorMessage = string.Format("{0:0####}: IP002: {1}", p,
                            logger.getMessage("IP002"));
                        return ERROR;
                    }
                }
                else
                {
                    p = sd.addr;
                    called.Push(srcaddr);
                }
            }

            // branch is set for every successful call, so IP is not incremented past the target.
            no_increment = true;
            return OK;
        }

        /// <summary>
        /// System calls selected by operand[0]; results go on the stack, and some codes move p and
        /// set no_increment.
        /// </summary>
        private int cSysCall(object[] operand, ref int p, ref bool no_increment)
        {
            int funcCode = (int)operand[0];
            FunctionClass funcObj;

            switch (funcCode)
            {
                case SYSCALL_EXISTS_GLOBAL: // Check if global symbol is exist
                    {
                        stack.Push(global.ContainsKey((string)operand[1]));
                        break;
                    }
                case SYSCALL_EXISTS_LOCAL: // Check if local symbol is exist
                    {
                        // Only local scopes are searched.
                        int rlevel = containsSymbolDef((string)operand[1], false);
                        if (rlevel < 0) // Not found
                        {
                            stack.Push(false);
                            break;
                        }
                        else // Found
                        {
                            stack.Push(true);
                        }
                        break;
                    }
                case SYSCALL_ISNULL: // See whether the symbol is null
                    {
                        // Unlike IsNull, an unknown name pushes false here.
                        int rlevel = containsSymbolDef((string)operand[1], true);
                        if (rlevel == Interpreter.FOUND_GLOBAL) // Found
                        {
                            stack.Push(global[(string)operand[1]].value == null);
                            break;
                        }
                        else if (rlevel >= 0) // Found
                        {
                            stack.Push(local[rlevel][(string)operand[1]].value == null);
                            break;
                        }
                        else
                        {
                            stack.Push(false);
                        }
                        break;
                    }
                case SYSCALL_CALL_ANONYMOUS:
                    {
                        // When the top is not a FunctionClass nothing happens and the value stays
                        // on the stack.
                        if (!(stack.Peek() is FunctionClass))
                            break;
                        funcObj = (FunctionClass)stack.Pop();
                        called.Push(p + 1);
                        p = funcObj.EntryPoint;
                        no_increment = true;
                        break;
                    }
                case SYSCALL_PARALLEL:
                    {
                        // Parallel runs use an interpreter from SystemCore.execStock; when none is
                        // available the request is dropped.
                        Interpreter exec = getInterpreter();
                        if (exec == null)
                            break;

                        // The new thread runs operand[2] as the entry with operand[1] as break
                        // code; the other interpreter shares the static global table and returns
                        // itself to the stock when done.
                        ParameterizedThreadStart threadVar = delegate (object x) { exec.RunParallel((int)x, (byte)operand[1]); };
                        new Thread(threadVar)
                            .Start((int)operand[2]);
                        break;
                    }
                case SYSCALL_LOCK:
                    {
                        object forLock = null;
                        int lastAddr;
                        bool taken = false;
                        try
                        {
                            // Locked blocks take a monitor from a pool of eight per interpreter
                            // and put it back at their end, so at most eight LOCK blocks can be
                            // nested on one instance. When the pool is empty, the lock object is
                            // null and Monitor.Enter throws.
                            Monitor.Enter(forLock = getLockObject(), ref taken);
                            // The body runs as a nested execute that ends at the first SYSCALL
                            // instruction reached, whatever its function code, while this monitor
                            // is held; an error in it ends this run too.
                            if (execute((int)operand[1], SYSCALL, out lastAddr) == ERROR)
                                return ERROR;
                        }
                        finally
                        {
                            if (taken)
                                Monitor.Exit(forLock);
                            if (forLock != null)
                                releaseLockObject(forLock);
                        }
                        // p goes to the closing SYSCALL where the body stopped, so the main
                        // loop goes on after it.
                        p = lastAddr;
                        break;
                    }
                case SYSCALL_QUERY:
                    {
                        // The SQL text comes from operand[1], or is popped when absent; results go
                        // to the $DataTables global.
                        if(operand.Length > 1)
                            QueryDb((string)operand[1]);
                        else
                            QueryDb(null);
                        break;
                    }
                case SYSCALL_EXEC_NONQUERY:
                    {
                        if (operand.Length > 1)
                            ExecuteDb((string)operand[1]);
                        else
                            ExecuteDb(null);
                        break;
                    }
                case SYSCALL_EXEC_VBS:
                    {
                        // The script runners pop the script text and push its output and then its
                        // exit code.
                        ExecuteVBS();
                        break;
                    }
                case SYSCALL_EXEC_PERL:
                    {
                        ExecutePerl();
                        break;
                    }
                case SYSCALL_EXEC_PYTHON:
                    {
                        ExecutePython();
                        break;
                    }
                case SYSCALL_EXEC_RUBY:
                    {
                        ExecuteRuby();
                        break;
                    }
                case SYSCALL_EXEC_NODEJS:
                    {
                        ExecuteNodejs();
                        break;
                    }
                case SYSCALL_NOP:
                case SYSCALL_UNLOCK:
                    {
                        break;
                    }
                case SYSCALL_TRY:
                    {
                        // The record stores the catch address and the current scope, call and
                        // stack depths, for unwindToHandler and LEAVE.
                        tryHandlers.Push(new int[] { (int)operand[1], local.Count, called.Count, stack.Count });
                        break;
                    }
                default:
                    // Unknown function codes end the run with IP018.
                    logger.error(p, StageName, "IP018", "");
                    FatalErrorMessage = string.Format("{0:0####}: IP018: {1}", p,
                        logger.getMessage("IP018"));
                    return ERROR;
            } // switch 

            return OK;
        }

        /// <summary>
        /// Drops the scopes, calls and values made since the innermost running Try began and gives
        /// its catch address.
        /// </summary>
        private bool unwindToHandler(ref int handler)
        {
            // Records are popped until one with a usable catch address is found; records with a
            // negative address are discarded.
            while (tryHandlers.Count > 0)
            {
                int[] h = tryHandlers.Pop();
                if (h[0] < 0)
                    continue;
                // Everything opened after the Try began is dropped: for a record {50, 1, 0, 2}
                // only scope 0, no return addresses and the bottom two stack values remain, and
                // the handler becomes 50.
                local.RemoveRange(h[1], local.Count - h[1]);
                while (called.Count > h[2])
                    called.Pop();
                while (stack.Count > h[3])
                    stack.Pop();
                handler = h[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Type conversions selected by operand[0], 0 CHR to 6 BYT; each pops one value, and a
        /// value of an unsupported type is pushed back unchanged.
        /// </summary>
        private int cConvert(object[] operand)
        {
            object o;
            string str;
            int n;
            long n1;
            double d; 
            char c;

            switch ((int)operand[0])
            {
                case 0: // CHR
                    {
                        o = stack.Pop();
                        if (o is string)
                        {
                            str = (string)o;
                            // A string gives its first character; an empty string throws, which
                            // execute reports as ERROR.
                            stack.Push(str[0]);
                        }
                        else if (o is int)
                        {
                            n = (int)o;
                            // Convert.ToChar throws OverflowException for ints outside 0 to 65535.
                            c = Convert.ToChar(n);
                            stack.Push(c);
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 1: // STR
                    {
                        o = stack.Pop();
                        if (o is int)
                        {
                            n = (int)o;
                            stack.Push(n.ToString());
                        }
                        else if (o is long)
                        {
                            n1 = (long)o;
                            stack.Push(n1.ToString());
                        }
                        else if (o is double)
                        {
                            d = (double)o;
                            // double.ToString follows the current culture, so 1.5 may become
                            // "1,5".
                            stack.Push(d.ToString());
                        }
                        else if(o is char)
                        {
                            c = (char)o;
                            stack.Push(Char.ToString(c));
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 2: // INT
                    {
                        o = stack.Pop();
                        if(o is string)
                        {
                            // A string that does not parse as an int is pushed back unchanged.
                            if(Int32.TryParse((string)o, out n))
                            {
                                stack.Push(n);
                            }
                            else
                            {
                                stack.Push(o);
                            }
                        }
                        else if(o is char)
                        {
                            c = (char)o;
                            n = Convert.ToInt32(c);
                            stack.Push(n);
                        }
                        else if (o is double)
                        {
                            d = (double)o;
                            // Convert.ToInt32 rounds to the nearest integer with ties to even, so
                            // 2.5 gives 2 and 3.5 gives 4; values outside the int range throw.
                            n = Convert.ToInt32(d);
                            stack.Push(n);
                        } 
                        else if (o is long)
                        {
                            n1 = (long)o;
                            n = Convert.ToInt32(n1);
                            stack.Push(n);
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 3: // LNG
                    {
                        o = stack.Pop();
                        if (o is string)
                        {
                            if (Int64.TryParse((string)o, out n1))
                            {
                                stack.Push(n1);
                            }
                            else
                            {
                                stack.Push(o);
                            }
                        }
                        else if (o is char)
                        {
                            c = (char)o;
                            n1 = Convert.ToInt64(c);
                            stack.Push(n1);
                        }
                        else if (o is double)
                        {
                            d = (double)o;
                            // Rounds the same way as INT, into a long.
                            n1 = Convert.ToInt64(d);
                            stack.Push(n1);
                        }
                        else if (o is int)
                        {
                            n = (int)o;
                            n1 = Convert.ToInt64(n);
                            stack.Push(n1);
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 4: // DBL
                    {
                        o = stack.Pop();
                        if (o is string)
                        {
                            // Parsing follows the current culture; a string that fails is pushed
                            // back unchanged.
                            if (Double.TryParse((string)o, out d))
                            {
                                stack.Push(d);
                            }
                            else
                            {
                                stack.Push(o);
                            }
                        }
                        else if (o is float)
                        {
                            float f = (float)o;
                            d = Convert.ToDouble(f);
                            stack.Push(d);
                        }
                        else if (o is int)
                        {
                            n = (int)o;
                            d = Convert.ToDouble(n);
                            stack.Push(d);
                        }
                        else if (o is long)
                        {
                            n1 = (long)o;
                            d = Convert.ToDouble(n1);
                            stack.Push(d);
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 5: // BLN
                    {
                        o = stack.Pop();
                        if (o is string)
                        {
                            str = (string)o;
                            // Only "true" in any letter case becomes true; every other string,
                            // including "1" and "yes", becomes false.
                            if (str.Length == 0)
                            {
                                stack.Push(false);
                            }
                            else if (str.ToLower().Equals("false"))
                            {
                                stack.Push(false);
                            }
                            else if (str.ToLower().Equals("true"))
                            {
                                stack.Push(true);
                            }
                            else
                            {
                                stack.Push(false);
                            }
                        }
                        else if (o is int)
                        {
                            n = (int)o;
                            // Numbers become true when non-zero.
                            stack.Push(!(n == 0));
                        }
                        else if (o is long)
                        {
                            n1 = (long)o;
                            stack.Push(!(n1 == 0));
                        }
                        else if (o is double)
                        {
                            d = (double)o;
                            stack.Push(!(d == 0));
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                case 6: // BYT
                    {
                        o = stack.Pop();
                        if (o is string)
                        {
                            str = (string)o;
                            // Strings need the &H or &h prefix: "&HFF" gives the byte 255, and
                            // other strings are pushed back.
                            if (str.Length < 2)
                            {
                                stack.Push(o);
                            }
                            else if (str[0] == '&')
                            {
                                if ((str[1] == 'H') || str[1] == 'h')
                                {
                                    str = str.Substring(2); // Take hexa number part
                                    byte x = Convert.ToByte(str, 16); // Convert hexa string to byte
                                    stack.Push(x);
                                }
                                else
                                    stack.Push(o);
                            }
                            else
                            {
                                stack.Push(o);
                            }
                        }
                        else if (o is int)
                        {
                            n = (int)o;
                            // Ints outside 0 to 255 throw OverflowException.
                            byte b = Convert.ToByte(n);
                            stack.Push(b);
                        }
                        else
                        {
                            stack.Push(o);
                        }
                        break;
                    }
                default:
                    break;
            } // switch

            return OK;
        }

        /// <summary>
        /// Replaces a ClassClass on top with the value of its member operand[0]; when the top is
        /// not a ClassClass the stack is left as it is.
        /// </summary>
        private void cGetObj(object[] operand)
        {
            // assumed : obj.memb
            ClassItem def = null;
            if(stack.Peek() is ClassClass)
            {
                ClassClass obj = (ClassClass)stack.Pop();
                string mem = (string)operand[0];
                if (obj.ContainsKey(mem))
                {
                    def = obj[mem];
                }
                stack.Push(def.Value);
            }
        }

        /// <summary>
        /// Instruction:  SETOBJ   object, (member)
        /// </summary>
        private void cSetObj(object[] operand)
        {
            // assumed : obj.memb = value  (value is on the top of acc-stack)
            ClassClass obj = null;
            object val = null;
            string mem = (string)operand[0];
            // With the object on top, the member's ClassItem is replaced by the one in operand[1]
            // if the member exists, and the object is pushed back.
            if (stack.Peek() is ClassClass)
            {
                obj = (ClassClass)stack.Pop();
                if (obj.ContainsKey(mem))
                {
                    obj[mem] = (ClassItem)operand[1];
                }

                stack.Push(obj);
            }
            else
            {
                // Without an object on the stack, the object is taken from the nearest scope
                // variable named in operand[1] and the popped value is written to the member.
                string var = (string)operand[1];
                // getSymbolDef is called without the global search, so the variable must be in a
                // local scope.
                obj = (ClassClass)getSymbolDef(var).value;
                val = stack.Pop();
                obj[mem].Value = val;
                stack.Push(obj);
            }
        }

        /// <summary>
        /// Interrupt execution(FunctionClass)
        /// </summary>
        /// <param name="funcObj">FunctionClass object(Separated from one in the accumulator) </param>
        /// <param name="Params">Parameters</param>
        public void Interrupt(FunctionClass funcObj, object[] Params = null)
        {
            // Runs the function's code until its RET.
            byte code = RET;
            Interrupt(funcObj.EntryPoint, Params, code);
        }

        /// <summary>
        /// Interrupt execution(FunctionClass)
        /// </summary>
        /// <param name="EntryPoint">Entry point address</param>
        /// <param name="EndMark">Instruction(OpCode) for interrupt(code)</param>
        /// <param name="Params">Parameters</param>
        public void Interrupt(int EntryPoint, object[] Params = null, byte EndMark = RET)
        {
            int lastAddr;
            object[] savedStack;
            SymbolDef def;
            string name;
            int r;

            bool taken = false;
            object csyncObj = null;
            try
            {
                // forInt is held for the whole call, so interrupts locking the same object run one
                // at a time.
                Monitor.Enter(csyncObj = forInt, ref taken);

                // The caller's stack is saved and cleared, so the interrupt starts with only its
                // own arguments.
                savedStack = new object[stack.Count];
                stack.CopyTo(savedStack, 0);
                stack.Clear();
                if (Params != null)
                {
                    for(int n = 0; n < Params.Length; n++)
                    {
                        // Parameters are pushed last first, so Params[0] ends on top: ["a", "b"]
                        // pushes b, then a.
                        int i = Params.Length - n - 1;
                        name = (string)Params[i];
                        // Only the innermost scope is searched before the globals; a name found in
                        // neither throws KeyNotFoundException out of Interrupt.
                        if (CurrentLocal != null && CurrentLocal.ContainsKey(name))
                        {
                            def = CurrentLocal[name];
                            stack.Push(def.value);
                        }
                        else
                        {
                            def = global[name];
                            stack.Push(def.value);
                        }
                    }
                }

                r = execute(EntryPoint, EndMark, out lastAddr);
                if (r == ERROR)
                {
                    logger.error(-1, StageName, "IP022", "");
                    FatalErrorMessage = string.Format("{0:0####}: IP022: {1}", -1,
                        logger.getMessage("IP022"));
                }

                // Whatever the run left is discarded. Stack.CopyTo stored the values top first, so
                // pushing from the end restores the original order.
                stack.Clear();
                for (int i = savedStack.Length - 1; i >= 0; i--)
                {
                    stack.Push(savedStack[i]);
                }

            }
            finally
            {
                if(taken)
                    Monitor.Exit(csyncObj);
            }
        }

        /// <summary>
        /// Body of a parallel thread: by default it runs until the LEAVE that closes the body's own
        /// scope, logs IP022 on error, and then returns this interpreter to SystemCore.execStock
        /// whatever the result.
        /// </summary>
        public void RunParallel(int entry, byte code = LEAVE)
        {
            int lastAddr;

            int r = execute(entry, code, out lastAddr);
            if (r == ERROR)
            {
                logger.error(-1, StageName, "IP022", "");
                FatalErrorMessage = string.Format("{0:0####}: IP022: {1}", -1,
                    logger.getMessage("IP022"));
            }

            releaseInterpreter(this);
        }

        public ILDebugger.StepMode StepExecutionMode
        {
            get { return stepMode; }
            set { stepMode = value; }
        }

        /// <summary>
        /// Public instance and static methods with the name; null when the type name cannot be
        /// resolved, an empty array when nothing matches.
        /// </summary>
        public static System.Reflection.MethodInfo[] FindMethods(string cls, string name)
        {
            MethodInfo[] info = null;
            Type t = Type.GetType(cls);
            if (t == null)
                return null;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
            info = (MethodInfo[])t.GetMember(name, MemberTypes.Method, flags);

            return info;
        }

        public static System.Reflection.PropertyInfo[] FindProperties(string cls, string name)
        {
            PropertyInfo[] info = null;
            Type t = Type.GetType(cls);
            if (t == null)
                return null;

            // Properties are searched among instance members only.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            info = (PropertyInfo[])t.GetMember(name, MemberTypes.Property, flags);

            return info;
        }

        public static System.Reflection.FieldInfo[] FindFields(string cls, string name)
        {
            FieldInfo[] info = null;
            Type t = Type.GetType(cls);
            if (t == null)
                return null;

            // Fields are searched among static members only.
            BindingFlags flags = BindingFlags.Static | BindingFlags.Public;
            info = (FieldInfo[])t.GetMember(name, MemberTypes.Field, flags);

            return info;
        }

        public static System.Reflection.EventInfo[] FindEvents(string cls, string name)
        {
            EventInfo[] info = null;
            Type t = Type.GetType(cls);
            if (t == null)
                return null;

            // Events are searched among instance members only.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            info = (EventInfo[])t.GetMember(name, MemberTypes.Event, flags);

            return info;
        }

        /// <summary>
        /// Get the symbol definition(Public Version)
        /// </summary>
        /// <param name="name">Symbol name</param>
        /// <returns>Symbol Definition</returns>
        public SymbolDef Ref(string name)
        {
            // Returns the live SymbolDef, innermost scope first and then the globals, so PutRef
            // changes the variable itself.
            if (this.local.Count > 0)
            {
                int n = this.local.Count;
                for (int i = 0; i < n; i++)
                {
                    int level = n - i - 1; // access from upper level
                    if (this.local[level].ContainsKey(name)) // if the name exists
                    {
                        return this.local[level][name]; // return the reference 
                    }
                }
            }

            if (global.ContainsKey(name))
            {
                return global[name];
            }

            return null; // return REFERENCE to variable(Null reference if it was not found)
        }

        /// <summary>
        /// Get the value of the variable that is allocated by the symbol definition 
        /// </summary>
        /// <param name="sd">Symbol Definition</param>
        /// <returns>Value</returns>
        public object GetRef(SymbolDef sd)
        {
            return sd.value;
        }

        /// <summary>
        /// Get the value of the variable
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>Variable value</returns>
        public object GetValue(string name)
        {
            // Locals are matched on the exact name; for the global lookup a leading '$' is
            // removed, so "$x" reads a local "$x" if one exists and otherwise the global "x". An
            // empty name throws.
            if (this.local.Count > 0)
            {
                int n = this.local.Count;
                for (int i = 0; i < n; i++)
                {
                    int level = n - i - 1; // access from upper level
                    if (this.local[level].ContainsKey(name)) // if the name exists
                    {
                        return this.local[level][name].value; // return the reference 
                    }
                }
            }

            if (name[0] == '$') // remove '$'
            {
                name = name.Substring(1, name.Length - 1);
            }

            if (global.ContainsKey(name))
            {
                return global[name].value;
            }

            return null; // return REFERENCE to variable(Null reference if it was not found)
        }

        /// <summary>
        /// Update the value allocated by the specified symbol definition
        /// </summary>
        /// <param name="sd">Symbol defintition</param>
        /// <param name="val">value to store</param>
        /// <returns>True for success.</returns>
        public bool PutRef(SymbolDef sd, object val)
        {
            // Writes through the definition with no read-only check.
            sd.value = val;
            return true;
        }

        /// <summary>
        /// Update the variable
        /// </summary>
        /// <param name="name">Name of variable</param>
        /// <param name="val">Value to store</param>
        /// <returns>True if succeeded</returns>
        public bool PutValue(string name, object val)
        {
            // Same lookup as GetValue; returns false when the name is found nowhere. No read-only
            // check is made.
            if (this.local.Count > 0)
            {
                int n = this.local.Count;
                for (int i = 0; i < n; i++)
                {
                    int level = n - i - 1; // access from upper level
                    if (this.local[level].ContainsKey(name)) // if the name exists
                    {
                        this.local[level][name].value = val; // update the value as found 
                        return true;
                    }
                }
            }

            if (name[0] == '$') // remove '$'
            {
                name = name.Substring(1, name.Length - 1);
            }

            if (global.ContainsKey(name))
            {
                global[name].value = val;
                return true;
            }

            return false; // Failed
        }

        /// <summary>
        /// Whether the variable name is read-only or not
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>True if read-only</returns>
        public bool IsReadOnly(string name)
        {
            if (this.local.Count > 0)
            {
                int n = this.local.Count;
                for (int i = 0; i < n; i++)
                {
                    int level = n - i - 1; // access from upper level
                    if (this.local[level].ContainsKey(name)) // if the name exists
                    {
                        return this.local[level][name].readOnly; // return the reference 
                    }
                }
            }
            // A local of the name decides before any global.
            return (global.ContainsKey(name) && global[name].readOnly);
        }

        /// <summary>
        /// Set the variable name to read-only/read-write
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <param name="b">True if set to read-only</param>
        /// <returns>true if succeeded</returns>
        public bool SetReadOnly(string name, bool b)
        {
            if(this.local.Count > 0)
            {
                int n = this.local.Count;
                for(int i = 0; i < n; i++)
                {
                    int level = n - i - 1; // access from upper level
                    if (this.local[level].ContainsKey(name)) // if the name exists
                    {
                        this.local[level][name].readOnly = b;
                        return true;
                    }
                }
            }
            if (global.ContainsKey(name))
            {
                global[name].readOnly = b;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unload(Destroy) specified variable
        /// </summary>
        /// <param name="name">Variable name</param>
        /// <returns>True for succeeded</returns>
        public bool UnloadVar(string name)
        {
            // Only globals can be removed; locals of the name stay.
            if (global.ContainsKey(name))
            {
                global.Remove(name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get another Intepreter for parallel execution
        /// </summary>
        /// <returns>Interpreter object from the stock</returns>
        private Interpreter getInterpreter()
        {
            // execStock is shared by all interpreters; null when it is empty.
            if (SystemCore.execStock.Count() > 0)
                return SystemCore.execStock.Pop();
            return null;
        }

        /// <summary>
        /// Release Interpreter object for parallel execution
        /// </summary>
        /// <param name="exec">Released Interpreter object</param>
        private void releaseInterpreter(Interpreter exec)
        {
            SystemCore.execStock.Push(exec);
        }

        private object getLockObject()
        {
            // null when all eight lock monitors are in use.
            if(forLockStock.Count > 0)
            {
                return forLockStock.Pop();
            }
            return null;
        }

        private void releaseLockObject(object obj)
        {
            forLockStock.Push(obj);
        }

        /// <summary>
        /// Runs a query on the connection in the $Connection global, created on first use from
        /// $ConnectionString, and appends the resulting DataTable to the $DataTables list, which
        /// LDL and LDS can index.
        /// </summary>
        private void QueryDb(string cmd)
        {
            if (this.IsNull("$Connection"))
            {
                CreateConnection();
            }

            if (cmd == null)
                cmd = (string)stack.Pop();

            DataTable rs;
            string connStr = (string)global["$ConnectionString"].value;
            // info holds the kind of connection chosen by CreateConnection; an unknown kind
            // appends null.
            string dbType = global["$Connection"].info as string;
            switch(dbType)
            {
                case "SQLCe":
                    rs = ((SQLCe)global["$Connection"].value).Query(cmd);
                    break;
                case "SQLExpress":
                    rs = ((SQLExpress)global["$Connection"].value).Query(cmd);
                    break;
                case "MSAccess":
                    rs = ((MSAccess)global["$Connection"].value).Query(cmd);
                    break;
                default:
                    rs = null;
                    break;
            }

            if (this.IsNull("$DataTables"))
            {
                global.Add("$DataTables", new SymbolDef());
                global["$DataTables"].value = new List<DataTable>();
            }
            ((List<DataTable>)global["$DataTables"].value).Add(rs);

        }

        private void ExecuteDb(string cmd)
        {
            // -1 is appended when the connection kind is unknown.
            int rs = -1;

            if (this.IsNull("$Connection"))
            {
                CreateConnection();
            }

            if (cmd == null)
                cmd = (string)stack.Pop();

            string connStr = (string)global["$ConnectionString"].value;
            string dbType = global["$Connection"].info as string;
            switch (dbType)
            {
                case "SQLCe":
                    rs = ((SQLCe)global["$Connection"].value).Execute(cmd);
                    break;
                case "SQLExpress":
                    rs = ((SQLExpress)global["$Connection"].value).Execute(cmd);
                    break;
                case "MSAccess":
                    rs = ((MSAccess)global["$Connection"].value).Execute(cmd);
                    break;
                default:
                    break;
            }

            // Each affected-row count goes to the $NonQueryResults list, created on first use.
            if (this.IsNull("$NonQueryResults"))
            {
                global.Add("$NonQueryResults", new SymbolDef());
                global["$NonQueryResults"].value = new List<int>();
            }
            ((List<int>)global["$NonQueryResults"].value).Add(rs);
        }

        /// <summary>
        /// Writes the script popped from the stack to nbasic.vbs in the current directory,
        /// overwriting any earlier one, runs it with cscript, and pushes the output text with CRLF
        /// turned into LF and then the exit code.
        /// </summary>
        private void ExecuteVBS()
        {
            string cmd = (string)stack.Pop();
            File.WriteAllText("nbasic.vbs", cmd);
            Process proc = new Process();
            proc.StartInfo.FileName = "cscript.exe";
            proc.StartInfo.Arguments = "nbasic.vbs //Nologo";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string out_str = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(); // ExitCode below throws while the process has not been reaped
            out_str = out_str.Replace("\r\n", "\n");
            stack.Push(out_str);
            stack.Push(proc.ExitCode);
        }

        /// <summary>
        /// Same pattern with perl and nbasic.pl.
        /// </summary>
        private void ExecutePerl()
        {
            string cmd = (string)stack.Pop();
            File.WriteAllText("nbasic.pl", cmd);
            Process proc = new Process();
            proc.StartInfo.FileName = "perl.exe";
            proc.StartInfo.Arguments = "nbasic.pl";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string out_str = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(); // ExitCode below throws while the process has not been reaped
            out_str = out_str.Replace("\r\n", "\n");
            stack.Push(out_str);
            stack.Push(proc.ExitCode);
        }

        /// <summary>
        /// Same pattern with python and nbasic.py.
        /// </summary>
        private void ExecutePython()
        {
            string cmd = (string)stack.Pop();
            File.WriteAllText("nbasic.py", cmd);
            Process proc = new Process();
            proc.StartInfo.FileName = "python.exe";
            proc.StartInfo.Arguments = "nbasic.py";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string out_str = proc.StandardOutput.ReadToEnd();
            out_str = out_str.Replace("\r\n", "\n");
            stack.Push(out_str);
            stack.Push(proc.ExitCode);
        }

        /// <summary>
        /// Same pattern with ruby and nbasic.rb.
        /// </summary>
        private void ExecuteRuby()
        {
            string cmd = (string)stack.Pop();
            File.WriteAllText("nbasic.rb", cmd);
            Process proc = new Process();
            proc.StartInfo.FileName = "ruby.exe";
            proc.StartInfo.Arguments = "nbasic.rb";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string out_str = proc.StandardOutput.ReadToEnd();
            out_str = out_str.Replace("\r\n", "\n");
            stack.Push(out_str);
            stack.Push(proc.ExitCode);
        }

        /// <summary>
        /// Same pattern with node and nbasic.js.
        /// </summary>
        private void ExecuteNodejs()
        {
            string cmd = (string)stack.Pop();
            File.WriteAllText("nbasic.js", cmd);
            Process proc = new Process();
            proc.StartInfo.FileName = "node.exe";
            proc.StartInfo.Arguments = "nbasic.js";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();

            string out_str = proc.StandardOutput.ReadToEnd();
            out_str = out_str.Replace("\r\n", "\n");
            stack.Push(out_str);
            stack.Push(proc.ExitCode);
        }

        /// <summary>
        /// Chooses the connection class from the text of $ConnectionString: ".sdf" for SQLCe,
        /// "\SQLEXPRESS" for SQLExpress and "MICROSOFT" for MSAccess, all without regard to case. A
        /// match must start after position 0, and a string matching none, or a null string, leaves
        /// $Connection unchanged.
        /// </summary>
        private void CreateConnection()
        {
            string connStr = global["$ConnectionString"].value as string;
            if (connStr == null)
            {
               return;
            }

            if (connStr.ToLower().IndexOf(".sdf") > 0)
            {
                if (!global.ContainsKey("$Connection"))
                {
                    global.Add("$Connection", new SymbolDef());
                }
                global["$Connection"].value = new SQLCe(connStr, true);
                global["$Connection"].info = "SQLCe";
            }
            else if(connStr.ToUpper().IndexOf(@"\SQLEXPRESS") > 0)
            {
                if (!global.ContainsKey("$Connection"))
                {
                    global.Add("$Connection", new SymbolDef());
                }
                global["$Connection"].value = new SQLExpress(connStr, true);
                global["$Connection"].info = "SQLExpress";
            }
            else if(connStr.ToUpper().IndexOf("MICROSOFT") > 0)
            {
                if (!global.ContainsKey("$Connection"))
                {
                    global.Add("$Connection", new SymbolDef());
                }
                global["$Connection"].value = new MSAccess(connStr, true);
                global["$Connection"].info = "MSAccess";
            }
        }

        /// <summary>
        /// Drains the $Queue global filled by PostEvent. Each item names a global holding a
        /// FunctionClass or a list of them; its parameters are pushed in order and each function
        /// runs until its RET. Returns the number of items taken, or -1 at the first failed run,
        /// leaving later items queued.
        /// </summary>
        public int DoEvents()
        {
            int result = 0;
            var queue = (Queue<SystemCore.QueueItem>)global["$Queue"].value;
            while (queue.Count > 0)
            {
                SystemCore.QueueItem item = queue.Dequeue();
                result++;

                // Items whose global holds something else are counted but run nothing.
                if(global[item.name].value is FunctionClass)
                {
                    FunctionClass fc = (FunctionClass)global[item.name].value;
                    int lastAddr;
                    for (int i = 0; i < item.prm.Length; i++)
                    {
                        stack.Push(item.prm[i]);
                    }
                    if (execute(fc.EntryPoint, RET, out lastAddr) == ERROR)
                    {
                        return -1;
                    }
                }
                else if(global[item.name].value is List<FunctionClass>)
                {
                    List<FunctionClass> fcList = (List<FunctionClass>)global[item.name].value;
                    foreach(FunctionClass fc in fcList)
                    {
                        int lastAddr;
                        for (int i = 0; i < item.prm.Length; i++)
                        {
                            stack.Push(item.prm[i]);
                        }
                        if (execute(fc.EntryPoint, RET, out lastAddr) == ERROR)
                        {
                            return -1;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds an event to the $Queue global for a later DoEvents; the queue must already exist.
        /// Returns 1.
        /// </summary>
        public int PostEvent(string name, object[] prm)
        {
            SystemCore.QueueItem qi = new SystemCore.QueueItem(name, prm);
            var queue = (Queue<SystemCore.QueueItem>)global["$Queue"].value;
            queue.Enqueue(qi);
            return 1;
        }

        /// <summary>
        /// Text dumps: 0 globals, 1 locals prefixed with their level, 2 the accumulator from the
        /// top down, 3 return addresses from the top down, 4 the IL; other values give an empty
        /// string.
        /// </summary>
        public string ToString(int part)
        {
            StringBuilder sb = new StringBuilder();

            switch (part)
            {
                case 0:
                    {
                        foreach (KeyValuePair<string, SymbolDef> c in global)
                        {
                            sb.Append(c.ToString() + "\n");
                        }
                        break;
                    }
                case 1:
                    {
                        for (int i = 0; i < local.Count; i++)
                        {
                            foreach (KeyValuePair<String, SymbolDef> e in local[i])
                            {
                                sb.Append(i.ToString() + ": ");
                                sb.Append(e.ToString() + "\n");
                            }
                        }
                        break;
                    }
                case 2:
                    {
                        // ToArray lists the top first; a null value on the stack makes ToString
                        // throw.
                        object[] arr = stack.ToArray();
                        for (int i = 0; i < stack.Count; i++)
                        {
                            sb.Append(string.Format("{0}, {1}\n", i, arr[i].ToString()));
                        }
                        break;
                    }
                case 3:
                    {
                        int[] arr = called.ToArray();
                        for (int i = 0; i < called.Count; i++)
                        {
                            sb.Append(string.Format("{0}, {1}\n", i, arr[i]));
                        }
                        break;
                    }
                case 4:
                    {
                        sb.Append(il.ToString());
                        break;
                    }
                default:
                    break;
            }

            return sb.ToString();
        }

        /// <summary>
        /// (Overrided)
        /// </summary>
        public override string ToString()
        {
            // The default text is the global dump.
            return this.ToString(0);
        }
    }
}
