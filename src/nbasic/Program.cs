/*
 * Command-line driver for the nbasic interpreter. run turns the arguments into an option bit mask
 * and a source path. It then either loads a saved .bil IL file, or runs the source through the
 * preprocessor, scanner, parser and IL generator in that order, each stage consuming the previous
 * one's output and ending the run with ERROR when its apply returns false. The resulting IL goes
 * to an Interpreter held in SystemCore.exec, and the execution result picks the process exit code.
 * IL files are written and read with a BinaryFormatter that carries a ProcessStartInfo surrogate;
 * system symbol values are cleared before saving and refilled from the live SystemCore afterwards
 * or after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;


namespace nbasic
{
	/// <summary>
	/// メインプログラムクラス
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Exit code for any failure; run also compares the interpreter's execute result against it
		/// to detect a fatal runtime error.
		/// </summary>
		public const int ERROR = 9;
		/// <summary>
		/// Returned when -check stops before execution or when the interpreter itself reports
		/// DEBUG_EXIT.
		/// </summary>
		public const int DEBUG_EXIT = 100;
		/// <summary>
		/// Returned when nbasic is started with no arguments and only the usage text is printed.
		/// </summary>
		public const int HELP_EXIT = 101;
		public const int OK = 0;

		// start options.
		public const int OPTION_token = 1;
		/// <summary>
		/// Each option is a distinct power of two, so getOptions can OR several into one int and
		/// run can test each with option &amp; FLAG != 0; e.g. -token -check gives 1 | 64 = 65.
		/// </summary>
		public const int OPTION_syntax = 2;
		public const int OPTION_ilu = 4;
		public const int OPTION_nolog = 8;
		public const int OPTION_nopp = 16;
		public const int OPTION_ils = 32;
		public const int OPTION_check = 64;
		public const int OPTION_ilb = 128;
		public const int OPTION_debug = 256;
		public const int OPTION_dump = 0x0200;
		public const int OPTION_begin = 0x0400;
		public const int OPTION_save = 0x0800;
		public const int OPTION_define = 0x1000;
		// end options.

		public const int StackSize = 256;	// Interpreterのスタックサイズ
		/// <summary>
		/// Names split from -begin=A+B and passed to the IL constructor; stays null when -begin is
		/// not given.
		/// </summary>
		public static string[] BeginNames = null;
		/// <summary>
		/// Symbols split from -define=A+B and passed to the PreProcessor; null without -define.
		/// </summary>
		public static string[] DefineSymbols = null;

		/// <summary>
		/// The pipeline stages are kept in static fields; saveIL reads score to restore system
		/// values after serializing.
		/// </summary>
		public static PreProcessor pp = null;
		public static Scanner sc = null;
		public static Parser ps = null;
		public static IL il = null;
		public static Semantic sem = null;
		public static Optimizer opt = null;
		public static SystemCore score = null;

		/// <summary>
		/// Runs Main on a single-threaded apartment thread.
		/// </summary>
		[STAThread()]
		public static void Main(string[] args)
		{
			int exitcode = run(args);
			// Environment.Exit makes run's result the process exit code.
			Environment.Exit(exitcode);
		}

		/// <summary>
		/// ソースファイルを処理・実行し、終了コードを返す。
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		private static int run(string[] args)
		{
			// An empty string means no source file was found; getOptions fills it through ref.
			string srcfile = "";
			int option = 0;
			int exitcode = OK;

			if (args.Length == 0)
			{
				System.Console.WriteLine("nbasic バージョン " + getFileVersionInfo().ProductVersion);
				System.Console.WriteLine("使用方法: nbasic [オプション] ソースファイル");
				System.Console.WriteLine("\r\n" +
					"オプション\r\n" +
					"          -token トークンリストをログに出力\r\n" +
					"          -syntax 構文木をログに出力\r\n" +
					"          -ilu 中間言語をログに出力\r\n" +
					"          -ils 中間言語をログに出力(システム部分を含む)\r\n" +
					"          -ilb 中間言語をログ出力 (シンボルリストを含む)\r\n" +
					"          -nolog ログファイルを作らない\r\n" +
					"          -nopp プリプロセッサを使用しない\r\n" +
					"          -check 文法チェックのみで実行しない\r\n" +
					"          -debug デバッガを有効にする (DEBUGシンボルが有効の時のみ)\r\n" +
					"          -define=name(s) シンボルを定義する。\r\n" +
					"          -dump エラーが発生したとき、ダンプ表示を行う。\r\n" +
					"          -begin=name(s) 実行開始位置(Beginブロック)を指定する。\r\n");
				exitcode = HELP_EXIT;
			}
			else
			{
				// オプションとソースファイル名のチェック
				option = getOptions(args, ref srcfile);
				// getOptions only accepts an argument containing .bas or .bil after its first
				// character, so a misspelled or extension-less name leaves srcfile empty.
				if (srcfile == "")
				{
					Console.WriteLine("ソースファイルが指定されていません。スペルが正しいか、拡張子.basが付いているか確認してください。");
					exitcode = ERROR;

				}
				else
				{
					// ログファイル作成
					bool nolog = ((option & OPTION_nolog) != 0);
					// Preprocessor output goes to a sibling file, e.g. prog.bas~, which the
					// finally block deletes.
					string outfile = srcfile + "~";
					string logfile = getLogfileName(srcfile);
					// Created before the existence check so the finally block can always close it;
					// nolog comes from -nolog.
					LogClass log = new LogClass(logfile, nolog);

					// 存在のチェック
					if (!File.Exists(srcfile))
					{
						Console.WriteLine("ファイル \"" + srcfile + "\"が見つかりません。");
						exitcode = ERROR;
					}
					else
					{
						// The try is there so every early return below still closes the log,
						// removes the temporary file and removes the log when no error was
						// recorded.
						try	// for finally
						{
							// 拡張子のチェック
							if (Path.GetExtension(srcfile).Equals(".bil"))
							{
								// A .bil file skips preprocessing, scanning, parsing and IL
								// generation; only the SystemCore is created fresh.
								score = new SystemCore(log);
								pp = null;
								// loadIL prints the exception message itself and returns null on
								// any failure.
								il = loadIL(srcfile);
								if (il == null)
								{
									Console.WriteLine("ILファイルのロードに失敗しました。");
									exitcode = ERROR;
									return exitcode;
								}
								// IL.score is set on the type, not on the loaded instance, so
								// deserialization cannot supply it and it must be assigned here.
								IL.score = score;
								// System scalars were cleared by saveIL, so their values are
								// filled in from this run's SystemCore.
								setSystemValues(il, score);
							}
							else
							{
								// プリプロセッサ
								if ((option & OPTION_nopp) == 0)
								{
									// DefineSymbols is null unless -define was given.
									pp = new PreProcessor(log, DefineSymbols);
									// apply reads srcfile and writes the preprocessed text to
									// outfile; false means errors were logged.
									if (!pp.apply(srcfile, outfile))
									{

										// With -dump the whole log is printed, otherwise only its
										// error messages; the scanner, parser and IL failures
										// below follow the same pattern.
										if ((option & OPTION_dump) != 0)
											Console.WriteLine(log.ToString());
										else
											Console.WriteLine(log.getErrorMessages());
										log.flush();
										exitcode = ERROR;
										return exitcode;
									}
									print(pp);
								}
								else
									outfile = srcfile;

								// 標準ライブラリ読み込みの有無
								bool isStdlib = true;
								if (pp != null)
									if (pp.pragmaOptions.ContainsKey("stdlib"))
										isStdlib = !pp.pragmaOptions["stdlib"].Equals("no");

								// スキャナ
								sc = new Scanner(log);
								// The scanner reads outfile, which is the preprocessed copy or,
								// with -nopp, the source itself.
								if (!sc.apply(outfile, true, isStdlib))
								{
									// On failure the token list gathered so far is written to the
									// log before the errors are shown.
									log.info(0, "", "\n" + sc.ToString() + "\n");
									log.flush();
									if ((option & OPTION_dump) != 0)
										Console.WriteLine(log.ToString());
									else
										Console.WriteLine(log.getErrorMessages());
									exitcode = ERROR;
									return exitcode;
								}
								// -token echoes the token list to both the console and the log.
								if ((option & OPTION_token) != 0)
								{
									Console.WriteLine(sc.ToString());
									log.info(0, "Scanner", "\n" + sc.ToString() + "\n");
									log.flush();
								}

								// パーサー
								ps = new Parser(log);
								// The parser consumes the scanner's tokens; on failure both the
								// token list and the partial tree are logged.
								if (!ps.apply(sc))
								{
									log.info(0, "", "\n" + sc.ToString() + "\n");
									log.flush();
									log.info(0, "", "\n" + ps.ToString() + "\n");
									log.flush();

									if ((option & OPTION_dump) != 0)
										Console.WriteLine(log.ToString());
									else
										Console.WriteLine(log.getErrorMessages());
									exitcode = ERROR;
									return exitcode;
								}
								// -syntax prints the syntax tree to the console and the log.
								if ((option & OPTION_syntax) != 0)
								{
									Console.WriteLine(ps.ToString());
									log.info(0, "", "\n" + ps.ToString() + "\n");
									log.flush();
								}

								// 中間言語
								score = new SystemCore(log);
								// BeginNames is null unless -begin was given.
								il = new IL(log, score, isStdlib, BeginNames);
								// -ils sets sysIncludeDump, which also forces the IL listing
								// printed below.
								il.sysIncludeDump = ((option & OPTION_ils) != 0);
								if (!il.apply(ps))
								{
									log.info(0, "", "\n" + ps.ToString() + "\n");
									log.flush();
									log.info(0, "IL", "\n" + il.ToString() + "\n");
									if ((option & OPTION_dump) != 0)
										Console.WriteLine(log.ToString());
									else
										Console.WriteLine(log.getErrorMessages());
									log.flush();
									exitcode = ERROR;
									return exitcode;
								}

								// save il of compiled file.
								if ((option & OPTION_save) != 0)
								{
									// The saved file sits next to the source with a .bil
									// extension, e.g. dir/prog.bas becomes dir/prog.bil.
									string saveFile = Path.ChangeExtension(srcfile, ".bil");
									// A failed save is only logged; the compiled IL is still
									// executed.
									if(!saveIL(saveFile, il)) {
										log.info(0, "", "\nFailed to save IL file.\n");
										log.flush();
									}
								}


								// 中間言語print
								string s = il.ToString();
								// The listing is printed for -ilu or -ils.
								if ((option & OPTION_ilu) != 0 || il.sysIncludeDump)
								{
									Console.WriteLine(s);
									log.info(0, "IL List", "\n" + s + "\n");
									log.flush();
								}
								// -ilb prints the symbol references instead of the instruction
								// list.
								if ((option & OPTION_ilb) != 0)
								{
									Console.WriteLine(il.RefSymbols());
									log.info(0, "IL RefSymbol", "\n" + il.RefSymbols() + "\n");
									log.flush();
								}
							}
							// 仮想機械実行
							if ((option & OPTION_check) != 0)
							{
								// -check stops after a successful compile or load and returns
								// DEBUG_EXIT, not OK.
								exitcode = DEBUG_EXIT;
								return exitcode;
							}

							// The interpreter is stored in the static SystemCore.exec, then
							// initStock is called with the same IL, the stack size of 256 and the
							// log.
							SystemCore.exec = new Interpreter(il, StackSize, log);
							SystemCore.initStock (il, StackSize, log);

							// ILファイルにはソース行がないので、デバッガにはソースファイルを渡さない
							if ((option & OPTION_debug) != 0)
								SystemCore.exec.enableDebug(Path.GetExtension(srcfile).Equals(".bil") ? "" : srcfile);

							int retval;
							// The returned code is checked only for ERROR and DEBUG_EXIT; any
							// other value leaves exitcode at OK.
							int error = SystemCore.exec.execute(0x00, Interpreter.NoBreak, out retval);

							// -dump shows the whole log; otherwise the interpreter's fatal message
							// and stack trace are shown.
							if (error == ERROR)
							{
								Console.WriteLine("------------------------------- Fatal Error ----------------------------");
								if ((option & OPTION_dump) != 0)
								{
									Console.WriteLine(log.ToString());
								}
								else
								{
									Console.WriteLine(SystemCore.exec.FatalErrorMessage);
									Console.WriteLine(SystemCore.exec.StackTrace);
								}
								// The full command line is echoed so the failing run can be
								// repeated.
								Console.WriteLine("Command Line is: " + Environment.CommandLine);
								Console.WriteLine("-------------------------------------------------------------------------");
								exitcode = ERROR;
								return exitcode;
							}
							else if (error == DEBUG_EXIT)
							{
								Console.WriteLine("\nExecution quit.");
								exitcode = DEBUG_EXIT;
								return exitcode;
							}
						}
						catch (Exception e)
						{
							// Any exception from the stages or the interpreter is reported and
							// logged, and the run ends with ERROR.
							Console.WriteLine("Fatal Error: " + e.Message);
							log.error(0, "Fatal", "", e.Message);
							exitcode = ERROR;
						}
						finally
						{
							// The log is closed before any attempt to delete its file.
							log.close();
							// The temporary file is removed only while preprocessing is enabled
							// and the name holds a '~' after its first character. With -nopp,
							// outfile is the source and nothing is deleted; on the .bil path
							// outfile is still srcfile + "~", so a file of that name is removed if
							// present.
							if (((option & OPTION_nopp) == 0) &&
								File.Exists(outfile) && outfile.IndexOf('~') > 0)
								File.Delete(outfile);
							// The log file is kept only when errors were recorded.
							if (File.Exists(logfile) && log.ErrorCount == 0)
								File.Delete(logfile);
						}
					}
				}
			}
			return exitcode;
		}

		/// <summary>
		/// ソースファイル名から、ログファイル名を作成する。
		/// </summary>
		/// <param name="srcfile"></param>
		/// <returns></returns>
		private static string getLogfileName(string srcfile)
		{
			// Every ".bas" and ".bil" in the file name is replaced, not just the extension:
			// my.basic.bas gives my.logic.log in the same directory.
			System.IO.FileInfo fi = new System.IO.FileInfo(srcfile);
			string ret = fi.DirectoryName + Path.DirectorySeparatorChar +
				fi.Name.Replace(".bas", ".log").Replace(".bil", ".log");
			return ret;
		}

		private static void print(object x)
		{
		}

		/// <summary>
		/// 各種オプションとソースファイル名を解析する。
		/// </summary>
		/// <param name="args"></param>
		/// <param name="srcfile"></param>
		/// <returns></returns>
		private static int getOptions(string[] args, ref string srcfile)
		{
			int option = 0x00;
			bool srcfileSeted = false;
			// Arguments before the source file that neither start with '-' nor name a .bas/.bil
			// file are skipped.
			for (int i = 0; i < args.Length; i++)
			{
				// ソースファイルの後の引数はプログラムの引数 ($Args) なので、オプションとして扱わない
				if (args[i].IndexOf('-') == 0 && !srcfileSeted)
				{
					// An option is recognised when its name starts right after the leading '-', so
					// matching is by prefix: -tokens still sets OPTION_token, and unknown options
					// are ignored silently.
					if (args[i].IndexOf("token") == 1)
						option |= OPTION_token;
					else if (args[i].IndexOf("syntax") == 1)
						option |= OPTION_syntax;
					else if (args[i].IndexOf("ilu") == 1)
						option |= OPTION_ilu;
					else if (args[i].IndexOf("nolog") == 1)
						option |= OPTION_nolog;
					else if (args[i].IndexOf("nopp") == 1)
						option |= OPTION_nopp;
					else if (args[i].IndexOf("ils") == 1)
						option |= OPTION_ils;
					else if (args[i].IndexOf("check") == 1)
						option |= OPTION_check;
					else if (args[i].IndexOf("ilb") == 1)
						option |= OPTION_ilb;
					else if (args[i].IndexOf("debug") == 1)
						option |= OPTION_debug;
					else if (args[i].IndexOf("dump") == 1)
						option |= OPTION_dump;
					else if (args[i].IndexOf("begin=") == 1)
					{
						option |= OPTION_begin;
						// A later -begin replaces the names from an earlier one.
						BeginNames = getBeginNames(args[i]);
					}
					else if (args[i].IndexOf("save") == 1)
						option |= OPTION_save;
					else if (args[i].IndexOf("define=") == 1)
					{
						option |= OPTION_define;
						DefineSymbols = getDefineSymbols(args[i]);
					}
				}
				else
				{
					// Once the source is set, later arguments, even ones starting with '-', reach
					// this branch and are left for the program.
					if (!srcfileSeted)
					{
						// LastIndexOf > 0 only needs .bas or .bil somewhere after the first
						// character, so x.basic also matches; the first such argument wins.
						if (args[i].LastIndexOf(".bas") > 0 || args[i].LastIndexOf(".bil") > 0)
						{
							srcfile = args[i];
							srcfileSeted = true;
						}
					}
				}
			}
			return option;
		}

		/// <summary>
		/// アセンブリのファイル情報を返す。
		/// </summary>
		/// <returns></returns>
		private static FileVersionInfo getFileVersionInfo()
		{
			// Reads the version resource of the running assembly's file; ProductVersion is shown
			// in the usage text.
			FileVersionInfo fvi =
				FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			return fvi;
		}

		/// <summary>
		/// BeginオプションからBeginNamesを得る。
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		private static string[] getBeginNames(string arg)
		{
			// Skips the seven characters of "-begin=" and splits on '+': "-begin=Main+Init" gives
			// ["Main", "Init"], and nothing after '=' gives one empty name.
			string name = arg.Substring(7);
			string[] names = name.Split(new char[] { '+' });
			return names;
		}

		/// <summary>
		/// DefineオプションからDefineシンボルを得る。
		/// Name1+Name2+Name3の形式のみ受け付ける
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		private static string[] getDefineSymbols(string arg)
		{
			// Skips the eight characters of "-define=": "-define=A+B" gives ["A", "B"].
			string name = arg.Substring(8);
			string[] symbol = name.Split(new char[] { '+' });
			return symbol;
		}

		/// <summary>
		/// IL(バイナリ)ファイルを保存
		/// </summary>
		/// <param name="path"></param>
		/// <param name="il"></param>
		/// <returns>成功したらtrue. 失敗したらfalse.</returns>
		private static bool saveIL(string path, IL il)
		{
			bool result = true;
			try
			{
				// Uses the same surrogate-aware formatter as loadIL, so ProcessStartInfo values
				// round-trip.
				IFormatter formatter = newFormatter();
				// FileMode.Create overwrites an existing .bil file.
				Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
				// System values are cleared so runtime objects such as console streams are not
				// written into the file.
				setSystemValues(il, null);
				formatter.Serialize(stream, il);
				stream.Close();
			}
			catch (Exception e)
			{
				result = false;
				Console.WriteLine(e.Message);
			}
			// Runs after both success and failure, so the IL in memory gets its system values back
			// before execution.
			setSystemValues(il, score);
			return result;
		}

		/// <summary>
		/// ILファイル用のBinaryFormatter。シェル文のProcessStartInfoは直列化できないので、設定値だけを保存・復元する。
		/// </summary>
		private static IFormatter newFormatter()
		{
			// ProcessStartInfo is handled by StartInfoSurrogate for every streaming context.
			SurrogateSelector selector = new SurrogateSelector();
			selector.AddSurrogate(typeof(ProcessStartInfo), new StreamingContext(StreamingContextStates.All), new StartInfoSurrogate());
			return new BinaryFormatter(selector, new StreamingContext(StreamingContextStates.All));
		}

		/// <summary>
		/// Stores only the eight properties listed in names; any other ProcessStartInfo setting is
		/// lost on a save/load round trip.
		/// </summary>
		private class StartInfoSurrogate : ISerializationSurrogate
		{
			static readonly string[] names = { "FileName", "Arguments", "CreateNoWindow", "RedirectStandardOutput",
				"RedirectStandardError", "RedirectStandardInput", "UseShellExecute", "WindowStyle" };

			public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
			{
				// Each property is read by reflection and stored under its own name.
				foreach (string name in names)
					info.AddValue(name, typeof(ProcessStartInfo).GetProperty(name).GetValue(obj));
			}

			public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
			{
				// A new instance is built and returned, and the formatter uses that returned
				// object in place of obj.
				ProcessStartInfo psi = new ProcessStartInfo();
				foreach (string name in names)
					typeof(ProcessStartInfo).GetProperty(name).SetValue(psi, info.GetValue(name, typeof(object)));
				return psi;
			}
		}

		/// <summary>
		/// システム変数・定数の値 (コンソールのストリーム、$Args、$Envなど) はILファイルに保存せず、
		/// 実行時のSystemCoreから設定する。scがnullなら値を消す。プログラムの$Data (End以降のデータ行) はそのまま残す。
		/// </summary>
		private static void setSystemValues(IL il, SystemCore sc)
		{
			// Only GSYM instructions whose second operand is a system SymbolDef of type SCALAR are
			// touched, and the one named $Data keeps its value. The symbol name is looked up in
			// sc, or the value is set to null when sc is null.
			foreach (Instruction I in il)
				if (I.code == Instruction.GSYM && I.operand[1] is SymbolDef && ((SymbolDef)I.operand[1]).system
					&& ((SymbolDef)I.operand[1]).type == SymbolTable.SCALAR && (string)I.operand[0] != "$Data")
					((SymbolDef)I.operand[1]).value = (sc == null) ? null : sc.getItem((string)I.operand[0]);
		}
		/// <summary>
		/// IL(バイナリ)ファイルをロード
		/// </summary>
		/// <param name="path"></param>
		/// <returns>成功したらIL, 失敗したらnull</returns>
		private static IL loadIL(string path)
		{
			// Any failure, including a file that does not hold an IL, prints the message and
			// returns null.
			IL result = null;
			try
			{
				IFormatter formatter = newFormatter();
				Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				// The cast throws InvalidCastException if the file holds another type; the catch
				// below turns that into a null result.
				result = (IL)formatter.Deserialize(stream);
				stream.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
			return result;
		}
	}	// Program class
}	// Namespace
