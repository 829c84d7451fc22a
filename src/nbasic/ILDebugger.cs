/*
 * A console debugger for an NBASIC interpreter. The constructor stores a NotifyIP callback in
 * notifyIP. Each time that callback is called, it copies the instruction pointer, call stack,
 * accumulator stack and symbol tables it receives into fields, prints the current instruction and
 * any watches, then reads single-key commands until one of them resumes execution. Breakpoints are
 * kept in two places at once: the BPs list and the breakPoint flag on each IL instruction. The
 * inspection helpers and public properties read whatever the latest callback stored, so called,
 * stack, global and local stay null until the first call.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace nbasic {

	/// <summary>
	/// Debugger for NBASIC language.
	/// </summary>
	public class ILDebugger {
		/// <summary>
		/// The lines of the source file.
		/// </summary>
		private string[] srclist;
		/// <summary>
		/// The interpreter being debugged.
		/// </summary>
		private Interpreter intp;
		/// <summary>
		/// IL code.
		/// </summary>
		private IL ilist;
		/// <summary>
		/// A logger.
		/// </summary>
		private LogClass logger;
		/// <summary>
		/// break location list.
		/// </summary>
		private List<int> BPs;
		/// <summary>
		/// Step mode.
		/// </summary>
		public enum StepMode {
			STEP_OVER, STEP_IN, STEP_OUT, NONE
		}
		/// <summary>
		/// Assigned once in the constructor; every call overwrites the state fields below with the
		/// values passed in.
		/// </summary>
		public NotifyIP notifyIP;
		/// <summary>
		/// Current instruction pointer.
		/// </summary>
		private int current;
		/// <summary>
		/// CallStack.
		/// </summary>
		private Stack<int> called;
		/// <summary>
		/// Accumulator stack.
		/// </summary>
		private Stack<object> stack;
		/// <summary>
		/// Global storage.
		/// </summary>
		private SymbolTable global;
		/// <summary>
		/// Local storage.
		/// </summary>
		private List<SymbolTable> local;
		/// <summary>
		/// Reference symbols.
		/// </summary>
		private Dictionary<string, SymbolDef> refs;
		/// <summary>
		/// The file name of a source file (*.nb)
		/// </summary>
		private string srcfile = "";
		/// <summary>
		/// Processor to notice action for Debugging.
		/// </summary>
		public enum NotifyMode {
			BREAK, STEP, BEGIN, OTHER
		}
		/// <summary>
		/// Holds the mode passed to the most recent callback.
		/// </summary>
		private NotifyMode notifyMode;
		/// <summary>
		/// Variable names that ShowWatches looks up and prints on every callback; addWatch adds and
		/// removes entries.
		/// </summary>
		private List<string> watchList;
		/// <summary>
		/// Address used by the L and B paging commands, kept separate from current so browsing does
		/// not move the execution marker.
		/// </summary>
		private int showPointer;

		/// <summary>
		/// A new debugger instance.
		/// </summary>
		/// <param name="e">An Interpreter instance.</param>
		/// <param name="ilist">IL code.</param>
		/// <param name="log">A logger.</param>
		public ILDebugger(Interpreter e, IL ilist, LogClass log, string srcfile = "") {
			this.intp = e;
			this.srcfile = srcfile;
			this.ilist = ilist;
			this.logger = log;
			this.BPs = new List<int>();
			this.current = 0;
			notifyMode = NotifyMode.OTHER;
			watchList = new List<string>();
			showPointer = 0;
			// srclist stays null when no readable source file is given, and the helpers that print
			// source lines check for that. Array index n holds source line n+1. Splitting on '\n'
			// alone leaves a trailing '\r' on each line of a CRLF file.
			if (srcfile != "" && File.Exists(srcfile)) {
				using ( var sr = new StreamReader(srcfile, Encoding.Default) ) {
					srclist = sr.ReadToEnd().Split('\n');
				}
			}
			// p is received by ref but is only read here.
			this.notifyIP = new NotifyIP((NotifyMode notify, ref int p, Stack<int> called, Stack<object> stack, SymbolTable global, List<SymbolTable> local, Dictionary<string, SymbolDef> refs) => {
				notifyMode = notify;
				this.current = p;
				this.called = called;
				this.stack = stack;
				this.global = global;
				this.local = local;
				this.refs = refs;
				// The 0#### format pads to five digits, so address 42 prints as 00042.
				Console.WriteLine("Break on {0:0####}: {1}", p, ilist[p]);
				ShowWatches();
				ConsoleKeyInfo key;
				string tmp = "";
				int addr = -1;
				bool whenContinue = false;
				// Only 'c', 's' and a 'q' confirmed with 'y' set whenContinue. Every other key
				// runs its command and prompts again, with execution held.
				while ( !whenContinue ) {
					Console.Write("> ");
					key = Console.ReadKey();
					Console.Write("\n");
					switch ( key.KeyChar ) {
					case 'c':
						// Turns step mode off before returning to the interpreter.
						StepExecutionMode = StepMode.NONE;
						whenContinue = true;
						break;
					case 'b':
						showBps();
						Console.Write("Location = ");
						tmp = Console.ReadLine();
						if ( int.TryParse(tmp, out addr) ) {
							setBP(addr);
							Console.WriteLine("Set at {0}", addr);
						} else {
							Console.WriteLine("Canceled");
						}
						break;
					case 'r':
						showBps();
						Console.Write("Location = ");
						tmp = Console.ReadLine();
						if ( int.TryParse(tmp, out addr) ) {
							resetBP(addr);
							Console.WriteLine("Reset at {0}", addr);
						} else {
							Console.WriteLine("Canceled");
						}
						break;
					case 'a':
						Console.Write("Clear all of break points ! sure? (y/n) ");
						key = Console.ReadKey();
						if (key.KeyChar.Equals('y')) {
							clearBP();
							Console.WriteLine("Cleared.");
						} else {
							Console.WriteLine("Canceled");
						}
						showBps();
						break;
					// 'm' only switches step mode on and keeps prompting, whereas 's' sets the
					// same mode and returns at once.
					case 'm':
						StepExecutionMode = StepMode.STEP_IN;
						Console.WriteLine("Step mode on.");
						break;
					case 'd':
						StepExecutionMode = StepMode.NONE;
						Console.WriteLine("Step mode off.");
						break;
					case 'q':
						Console.Write("Quit this nbasic program. sure? (y/n) ");
						key = Console.ReadKey();
						if ( key.KeyChar.Equals('y') ) {
							// Sets the interpreter's exit flag and leaves the prompt. Any answer
							// other than 'y' keeps the prompt open.
							intp.ExitFlag = true;
							whenContinue = true;
						}
						break;
					case 'l':
						showList(this.current);
						break;
					case '/':
						ShowSourceList();
						break;
					case '+':
						SetShowAddress();
						break;
					case '-':
						// sysIncludeAddr is the address that the help text calls the start of the
						// app.
						showPointer = ilist.sysIncludeAddr;
						Console.WriteLine("Address = {0:0####}", showPointer);
						break;
					case 's':
						StepExecutionMode = StepMode.STEP_IN;
						whenContinue = true;
						break;
					case 'L':
						showList(showPointer);
						// The window is printed first and the pointer then moves on by 10, so
						// repeated L presses page forward through the code.
						if ( showPointer < ilist.Count ) showPointer += 10;
						break;
					case 'B':
						showList(showPointer);
						// The pointer can go below zero, for example from 5 to -5. showList clamps
						// the window start to 0, and B stops moving it once it is no longer
						// positive.
						if ( showPointer > 0 ) showPointer -= 10;
						break;
					case 't':
						showData();
						break;
					case 'v':
						showVar();
						break;
					case 'w':
						addWatch();
						break;
					case '?':
						Console.WriteLine(
							@"c Continue.
s Step.
l Show IL list.
t Show the data.
L Show IL list (move forward)
B Show IL list (move backward)
/ Show source list.
+ Set show address.
- Set show address to start address of the app.
b Set a new break point.
r Reset a break point.
a Clear all of break points.
m Enable step mode.
d Disable step mode.
w Add watch
v Show the variable.
q Quit (abort) program.
? Help.
"
						);
						break;
					default:
						Console.WriteLine("Help command is '?'.");
						break;
					}
				}
			});
		}

		/// <summary>
		/// The same command toggles a watch. A name already in the list may be deleted, a new name
		/// is appended, and a lone backslash cancels, so the list never holds duplicates.
		/// </summary>
		private void addWatch(){
			Console.Write("Enter watch (Cancel=\\): ");
			string watch = Console.ReadLine();
			Console.WriteLine();
			if ( watch == @"\" ) return;
			var finds = watchList.Where((w) => w == watch);
			if ( finds.Count() > 0 ) {
				Console.Write("The variable \"{0}\" already exists. (Delete=d, Cancel=others): ", watch);
				string answer = Console.ReadLine();
				if ( answer == "d" ) {
					watchList.Remove(watch);
					Console.WriteLine("\n\"{0}\" has been deleted. ", watch);
				} else {
					Console.WriteLine();
				}
				return;
			}
			watchList.Add(watch);
		}

		/// <summary>
		/// findSymbol reports a local depth of 0 or more, -1 for a global, or -9 when the name is
		/// not found. The printout depends on which of these comes back.
		/// </summary>
		private void showVar(){
			Console.Write("Name = "); string vname = Console.ReadLine();
			int level = -9;
			SymbolDef symdef = findSymbol(vname, out level);
			if ( symdef == null ) {
				Console.WriteLine("Error: not found.");
			} else {
				if ( level >= 0 ) Console.WriteLine("Local level: {0}\n{1}", level, symdef.ToString());
				else Console.WriteLine("Global:\n{0}", symdef.ToString());
			}
		}

		/// <summary>
		/// Entries are printed in insertion order, duplicates included. The ##### format prints
		/// nothing for 0, so a breakpoint at address 0 shows no number.
		/// </summary>
		private void showBps(){
			foreach ( var ic in BPs ) {
				Console.WriteLine("{0:#####} {1}", ic, ilist[ic]);
			}
		}

		private void ShowWatches(){
			if ( watchList.Count > 0 ) {
				Console.WriteLine("Watches ..");
				int level = -9;
				SymbolDef symdef;
				foreach ( var watch in watchList ) {
					symdef = findSymbol(watch, out level);
					if ( symdef == null ) {
						Console.WriteLine(watch + " does not found.");
					} else {
						if ( level >= 0 ) Console.WriteLine("Local level: {0}\n{1}", level, symdef.ToString());
						else Console.WriteLine("Global:\n{0}", symdef.ToString());
					}
				}
				Console.WriteLine();
			}
		}

		/// <summary>
		/// line is incremented after each print and checked against multiples of 51. The first
		/// pause therefore comes after 50 lines (line = 51), and the next after 101 lines (line =
		/// 102).
		/// </summary>
		private void ShowSourceList(){
			int line = 1;
			if ( srclist == null ) { Console.WriteLine("No source informations."); return; }
			foreach ( var l in srclist ) {
				Console.WriteLine("{0:0####}: {1}", line, l);
				line++;
				if ( line%(25*2+1) == 0 && line > 1 ) {
					Console.Write("Continue (y/n) .. ");
					var key = Console.ReadKey();
					Console.WriteLine();
					if ( key.KeyChar != 'y' ) return;
				}
			}
		}

		/// <summary>
		/// Shows up to 21 instructions centred on pointer, clamped to the IL bounds. For example,
		/// pointer 5 with 100 instructions gives start 0 and end 15.
		/// </summary>
		private void showList(int pointer){
			int start = pointer-10 >= 0 ? pointer-10 : 0;
			int end = pointer+10 < ilist.Count ? pointer+10 : ilist.Count-1;
			int lineNo = -1;
			int lineNoOld = -1;
			for ( int ic=start; ic<=end; ic++ ) {
				// Instructions with no source line (0 or negative) inherit the last seen source line,
				// so a source line prints only when the line number changes, not for the first line
				// in the window.
				lineNo = ilist[ic].lineNo > 0 ? ilist[ic].lineNo : lineNo;
				// The instruction at the execution point is marked with '>', whatever window is
				// being shown.
				if ( ic == current ) {
					Console.WriteLine("> {0:#####} {1}", ic, ilist[ic]);
					if ( lineNoOld >= 0 && lineNoOld != lineNo && srclist != null ) {
						// srclist is null when no source file was loaded; line numbers start at 1.
						Console.WriteLine(">  {0:#####} {1}", lineNo, srclist[lineNo - 1]);
					}
				} else {
					Console.WriteLine("  {0:#####} {1}", ic, ilist[ic]);
					if ( lineNoOld >= 0 && lineNoOld != lineNo && srclist != null ) {
						// Source lines between instructions are printed in green, then the colour
						// is set back to gray.
						SystemCore.TextColor((int)ConsoleColor.Green, (int)ConsoleColor.Black);
						Console.WriteLine("  {0:#####} {1}", lineNo, srclist[lineNo - 1]);
						SystemCore.TextColor((int)ConsoleColor.Gray, (int)ConsoleColor.Black);
					}
				}
				if ( lineNoOld != lineNo && lineNo >= 0 ) lineNoOld = lineNo;
			}
		}

		/// <summary>
		/// Reads one key and dispatches on it. Any key not on the menu cancels.
		/// </summary>
		private void showData(){
			Console.Write(@"
0 symbol value.
1 global storage.
2 global storage with the detail.
3 local storage.
4 local storage with the detail.
5 accumlator stack.
6 call stack.
7 ref symbols.
8 start point of this app.
other key:  To be canceled.
   Enter above = ");
			var key = Console.ReadKey();
			Console.WriteLine();
			switch ( key.KeyChar ) {
			case '0':
				showVar();
				break;
			case '1':
				if ( global.Count > 0 ) {
					int c = 0;
					foreach ( var symbol in global.Keys ) {
						Console.WriteLine("{0} {1}", symbol, global[symbol]);
						c++;
						// The pager asks every 30 entries. A reply other than 'y' breaks out of
						// the foreach, not only out of the if.
						if ( c%30 == 0 && c > 0 ) {
							Console.Write("Continue? (y/n) > ");
							var key1 = Console.ReadKey();
							if ( key1.KeyChar != 'y' ) {
								Console.WriteLine("Canceled.");
								break;
							}
						}
					}
				} else {
					Console.WriteLine("global is empty.");
				}
				break;
			case '2':
				if ( global.Count > 0 ) {
					int c = 0;
					foreach ( var symbol in global.Keys ) {
						Console.WriteLine("{0} {1}", symbol, global[symbol].ToDetailString());
						c++;
						if ( c%30 == 0 && c > 0 ) {
							Console.Write("Continue? (y/n) > ");
							var key1 = Console.ReadKey();
							if ( key1.KeyChar != 'y' ) {
								Console.WriteLine("Canceled.");
								break;
							}
						}
					}
				} else {
					Console.WriteLine("global is empty.");
				}
				break;
			case '3':
				// i is the index into the local list, from 0 upward. findSymbol gives that same
				// index back as its level.
				for ( int i=0; i<local.Count; i++ ) {
					var lc = local[i];
					lc.EachKey((k) => {
						SymbolDef dat = local[i][(string)k];
						Console.WriteLine("{0}: {1} {2}", i, k, dat.ToString());
					});
				}
				break;
			case '4':
				for ( int i=0; i<local.Count; i++ ) {
					var lc = local[i];
					lc.EachKey((k) => {
						SymbolDef dat = local[i][(string)k];
						Console.WriteLine("{0}: {1} {2}", i, k, dat.ToDetailString());
					});
				}
				break;
			case '5':
				if ( stack.Count > 0 ) {
					// Stack.ToArray lists items in pop order, so index 0 is the top of the stack.
					object[] accstk = stack.ToArray();
					accstk.EachWithIndex((i,x)=>Console.WriteLine("{0} {1}", i, x.ToString()));
				} else {
					Console.WriteLine("AccStack is Empty.");
				}
				break;
			case '6':
				if ( called.Count > 0 ) {
					// Index 0 is the most recently pushed call entry.
					int[] callstk = called.ToArray();
					callstk.EachWithIndex((i,x)=>Console.WriteLine("{0} {1}", i, x.ToString()));
				} else {
					Console.WriteLine("CallStack is Empty.");
				}
				break;
			case '7':
				// refs is made on the first INVOKE.
				if ( refs != null ) refs.EachValue((v)=>Console.WriteLine("{0}", v.ToString()));
				else Console.WriteLine("Refs is Empty.");
				break;
			case '8':
				Console.WriteLine("Start address: {0}", ilist.sysIncludeAddr);
				break;
			default:
				Console.WriteLine("Canceled.");
				break;
			}
		}

		/// <summary>
		/// '*' sets the pointer to Count-11, so the next L prints roughly the last 20 instructions.
		/// int.TryParse writes 0 into showPointer when parsing fails.
		/// </summary>
		private void SetShowAddress(){
			Console.WriteLine("Enter address (or '? = start address of this app. * = end-10 address of this app.");
			string tmp = Console.ReadLine();
			if ( tmp == "?" ) {
				showPointer = ilist.sysIncludeAddr;
				Console.WriteLine("Set address = {0}", showPointer);
			} else if ( tmp == "*" ) {
				showPointer = ilist.Count - 11;
				Console.WriteLine("Set address = {0}", showPointer);
			} else if ( ! int.TryParse(tmp, out showPointer) ) {
				Console.WriteLine("Error: Ignored because of bad address. ");
			}
		}

		/// <summary>
		/// Find the symbol's value from Global storage or Local one.
		/// </summary>
		/// <param name="symbol"></param>
		/// <param name="level"></param>
		/// <returns></returns>
		private SymbolDef findSymbol(string symbol, out int level) {
			// find local
			for ( int i=0; i<local.Count; i++ ) {
				// The search runs from the last local table back to the first, so the entry
				// nearest the end wins. With 3 tables, i = 0, 1, 2 checks levels 2, 1, 0. If no
				// local table holds the name, global is checked with level -1.
				level = local.Count - i - 1;
				var lt = local[level];
				if ( lt.ContainsKey(symbol) == true ) {
					return lt[symbol];
				}
			}
			level = -1;
			// find global
			if ( global.ContainsKey(symbol) == true ) {
				return global[symbol];
			}
			// not found
			level = -9;
			return null;
		}

		/// <summary>
		/// Set a break point at the location.
		/// </summary>
		/// <param name="p"></param>
		public void setBP(int p) {
			// A duplicate location is added to BPs again.
			if ( p >= 0 && ilist.Count > p ) {
				// An address outside the IL range is ignored without any message.
				BPs.Add(p);
				ilist[p].breakPoint = true;
			}
		}
		/// <summary>
		/// Reset (clear) one break point.
		/// </summary>
		public void resetBP(int p) {
			// Removes only the first matching entry.
			BPs.Remove(p);
			// The instruction's flag is cleared even if other copies of p are still in BPs.
			if ( p >= 0 && ilist.Count > p ) ilist[p].breakPoint = false;
		}
		/// <summary>
		/// Clear all of break points.
		/// </summary>
		public void clearBP() {
			// Each listed address has its flag cleared before the list itself is emptied.
			BPs.Each((ic) => {
				ilist[(int)ic].breakPoint = false;
			});
			BPs.Clear();
		}

		/// <summary>
		/// Step execution mode.
		/// </summary>
		public StepMode StepExecutionMode {
			// The step mode is held by the interpreter, not by the debugger, so reads and writes
			// both go straight through to it.
			get {
				return intp.StepExecutionMode;
			}
			set {
				intp.StepExecutionMode = value;
			}
		}

		/// <summary>
		/// Current instruction pointer.
		/// </summary>
		public int InstructionPointer {
			get {
				return current;
			}
		}

		/// <summary>
		/// Call stack.
		/// </summary>
		public int[] CallStack {
			get {
				// ToArray returns a new array in pop order, so changing it leaves the call stack
				// untouched.
				return called.ToArray();
			}
		}

		/// <summary>
		/// Accumlator Stack.
		/// </summary>
		public object[] AccStack {
			get {
				return stack.ToArray();
			}
		}

		/// <summary>
		/// Global data.
		/// </summary>
		public SymbolTable Global {
			get {
				return global;
			}
		}

		/// <summary>
		/// Local data.
		/// </summary>
		public SymbolTable[] Local {
			get {
				return local.ToArray();
			}
		}

		/// <summary>
		/// Return data by SystemCall.
		/// </summary>
		public Dictionary<string, SymbolDef> RefSymbols {
			get {
				return refs;
			}
		}

		/// <summary>
		/// Return a source line strings.
		/// </summary>
		/// <param name="p">Instruction number. Omittable.</param>
		/// <returns></returns>
		public string getSource(int p=-1){
			// A negative argument, including the default, means the current instruction pointer.
			int ip = ( p < 0 ) ? current : p;
			int lineNo = ilist[ip].lineNo;
			// A line number of 0 or less means the instruction carries no source position; line
			// numbers start at 1.
			if ( lineNo <= 0 || srclist == null ) return "No source informations.";
			return srclist[lineNo - 1];
		}

	}

}
