/*
 * Translates the parser's statements into one flat list of interpreter instructions. The IL class
 * is that list, and an instruction's address is its index. apply can first emit the system-core
 * prelude; it then passes every statement to applyStmt, which hands each statement type to its own
 * emitter, and expressions become code through their RPN form and toILInst. A branch whose target
 * is not yet known gets a placeholder operand that is patched later: by the emitter itself, by
 * setPendingAddress for Exit and Continue, by SubStmt for Return, and, once all code exists, by
 * setLabelLocations and then setSubLocations. The emitters share symbolList as the compile-time
 * scope, plus loopLevel, routineLevel, objName and className as the context of the statement being
 * compiled.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Collections;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Reflection;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.SqlServerCe;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;

namespace nbasic
{
    /// <summary>
    /// Serialization covers the instructions and the maps below. The logger and BeginNames are
    /// marked NonSerialized, so they are left out.
    /// </summary>
    [Serializable]
    public class IL : List<Instruction>
    {
        /// <summary>
        /// Stage tag passed to every logger.error call made by this compiler.
        /// </summary>
        public static string StageName = "IL";
        [NonSerialized]
        private LogClass logger;
        /// <summary>
        /// Maps a label number, as text, to the addresses of the Br emitted by each Goto and the
        /// Brs emitted by each Gosub that target it. setLabelLocations overwrites those operands
        /// once every label is known.
        /// </summary>
        private Dictionary<string, List<int>> jmpAddr;
        /// <summary>
        /// Maps a label number, as text, to a two-item array: the address of the labeled
        /// statement's first instruction and that statement's nesting level.
        /// </summary>
        private Dictionary<string, int[]> labelAddr;
        /// <summary>
        /// Maps the address of each Brs that may need retargeting to the routine name it calls.
        /// setSubLocations rewrites the ones whose name appears in symbolAddr and reports Call
        /// statements still left at -1.
        /// </summary>
        private Dictionary<int, string> brsAddr;
        /// <summary>
        /// Maps a routine's qualified name (Parent.Name, or Name at top level) to the address of
        /// its Enter. SubStmt fills it before the body is compiled.
        /// </summary>
        private Dictionary<string, int> symbolAddr;
        /// <summary>
        /// Address of the prelude's last instruction. END may put the $Data definition in that
        /// slot, a SYSTEM 0 statement moves it, and ToString hides every address up to one past it.
        /// </summary>
        public int sysIncludeAddr;
        /// <summary>
        /// When false, ToString leaves out the prelude addresses up to sysIncludeAddr + 1.
        /// </summary>
        public bool sysIncludeDump;
        public bool IncludeStdlib { get; set; }
        /// <summary>
        /// Static, so every IL instance shares the SystemCore stored by the most recent constructor
        /// call. includeSystemCore walks it, and toILInst checks function names against it.
        /// </summary>
        public static SystemCore score;
        /// <summary>
        /// The compile-time scope. Emitters append entries as names are declared or assigned, and
        /// applyStmt drops entries deeper than the current statement. Lookups (getRefSymbolIndex,
        /// getRefSymbolType) return the first match, so an earlier entry wins over a later one with
        /// the same name.
        /// </summary>
        public List<RefSymbol> symbolList;
        /// <summary>
        /// Aliases given in Imports statements, recorded only when the statement has a name.
        /// </summary>
        public List<string> importDefs;
        /// <summary>
        /// Namespace text of every Imports statement, with or without an alias. FindImportName
        /// scans this list.
        /// </summary>
        public List<string> importNames;
        /// <summary>
        /// Names of the BLOCK statements allowed to run. When the list is non-empty, BeginStmt
        /// jumps over any named block that is not in it. Null or empty lets every block run.
        /// </summary>
        [NonSerialized()]
        private string[] BeginNames;

        /// <summary>
        /// Target of the Call that PrintStmt emits after the printed value: the type name here and
        /// the method name in PrintMethodName.
        /// </summary>
        public string PrintAssyName = "System.Console";
        public string PrintMethodName = "WriteLine";

        /// <summary>
        /// Numbers the temporary .bat files that ShellStmt writes. It only grows, so each
        /// multi-line script in one compile gets a distinct file name.
        /// </summary>
        private int tmpnum = 1;
        private int loopLevel = 0;          // the level of the innermost loop being compiled
        private int routineLevel = -1;      // the level of the Sub or Function being compiled
        private string objName = "";        // the local holding the receiving object of the method being compiled
        private string className = "";      // the class or module of the routine being compiled

        /// <summary>
        /// Starts with empty maps and an empty symbol list. The sc argument replaces the static
        /// SystemCore for every instance. With include false, apply skips the prelude, and
        /// sysIncludeAddr stays 0 unless a SYSTEM 0 statement sets it.
        /// </summary>
        public IL(LogClass log, SystemCore sc, bool include = true, string[] beginNames = null)
        {
            logger = log;
            jmpAddr = new Dictionary<string, List<int>>();
            labelAddr = new Dictionary<string, int[]>();
            BeginNames = beginNames;
            brsAddr = new Dictionary<int, string>();
            symbolAddr = new Dictionary<string, int>();
            score = sc;
            symbolList = new List<RefSymbol>();
            IncludeStdlib = include;
            importDefs = new List<string>();
            importNames = new List<string>();
        }
        /// <summary>
        ///   Property: CurrentAddr
        /// </summary>
        public int CurrentAddr
        {
            // Address of the most recently added instruction, or -1 when the list is empty.
            // Emitters read it right after an Add to remember the address they must patch later.
            get { return Count - 1; }
        }

        /// <summary>
        /// Compiles a whole program. It stops at the first statement that fails and logs IL002 with
        /// that line. After the closing Nop, labels are resolved first, and call targets are
        /// checked only when no label is left unresolved, so a program reports IL004 or IL003 but
        /// never both.
        /// </summary>
        public bool apply(Parser stmts)
        {
            bool ret = true;

            if (IncludeStdlib)
            {
                // The prelude comes before any user code. Its last instruction, the Nop that
                // closes the stubs, becomes sysIncludeAddr.
                includeSystemCore();
                sysIncludeAddr = Count - 1;
            }

            foreach (Statement stmt in stmts)
            {
                if (!applyStmt(stmt))
                {
                    logger.error(stmt.lineNo, StageName, "IL002", "");
                    return false;
                }
            }

            // Closing Nop, so the address just past the last statement's code still holds an
            // instruction, for example when a label sits on a final statement that emits nothing.
            Add(Instruction.Nop(-1));

            // Returns the labels whose first instruction still carries a negative int operand. Any
            // such label logs IL004.
            List<string> labelNames = setLabelLocations();
            if (labelNames.Count == 0)
            {
                // Returns "name (line N)" for each Call site still aimed at -1, and these are
                // joined with commas into the IL003 message.
                List<string> subNames = setSubLocations();
                if (subNames.Count > 0)
                {
                    logger.error(0, StageName, "IL003", string.Join(", ", subNames));
                    ret = false;
                }
            }
            else
            {
                logger.error(0, StageName, "IL004", "");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Compiles one statement by dispatching on its type. ClassName comes from ClassStmt and
        /// objName from SubStmt. It returns false only when an emitter whose result is checked
        /// fails, or when the statement type is unknown.
        /// </summary>
        private bool applyStmt(Statement stmt, string ClassName = "", string objName = "")
        {
            // Every statement of a method body, at any depth, reaches the receiving object.
            objName = objName == "" ? this.objName : objName;
            // Records the address the labeled statement will start at, along with its nesting
            // level. setLabelLocations uses the level to adjust the preceding Leave of each Goto. A
            // repeated label is logged and the first one kept.
            if (stmt.label > 0)
            {
                if (labelAddr.ContainsKey(stmt.label.ToString()))
                {
                    logger.error(stmt.lineNo, StageName, "IL", "");
                }
                else
                {
                    // The key is the label number as text, which matches the keys GotoStmt and
                    // GosubStmt use. For example, label 100 on a statement at level 2 when Count
                    // is 40 records [40, 2].
                    labelAddr.Add(stmt.label.ToString(), new int[] { this.CurrentAddr + 1, stmt.level });
                }
            }

            // Symbols declared deeper than this statement are out of scope. For example, when the
            // next statement at level 1 follows an If body at level 2, every level-2 entry is
            // dropped. Parameters have level 1 and routine names level 0, so they stay until code
            // at a shallower level arrives. Matches are collected first and removed afterwards, so
            // the indexed scan is not disturbed.
            List<RefSymbol> removableSymArray = new List<RefSymbol>();

            for (int i = 0; i < symbolList.Count; ++i)
            {
                if (symbolList[i].level > stmt.level)
                {
                    removableSymArray.Add(symbolList[i]);
                }
            }

            foreach (RefSymbol r in removableSymArray)
            {
                symbolList.Remove(r);
            }

            // The current levels are saved so they can be restored after this statement. This lets
            // the body of a loop or routine see its own level, while statements after it see the
            // outer one again. The restore runs only on the normal return at the end.
            int outerLoop = loopLevel, outerRoutine = routineLevel;
            if (stmt.stmtType == Statement.StmtType.FOR || stmt.stmtType == Statement.StmtType.FOREACH || stmt.stmtType == Statement.StmtType.WHILE ||
                stmt.stmtType == Statement.StmtType.DO_WHILE || stmt.stmtType == Statement.StmtType.DO_UNTIL)
                loopLevel = stmt.level;
            else if (stmt.stmtType == Statement.StmtType.SUB || stmt.stmtType == Statement.StmtType.FUNCTION || stmt.stmtType == Statement.StmtType.METHOD_S ||
                stmt.stmtType == Statement.StmtType.METHOD_F || stmt.stmtType == Statement.StmtType.CONSTRUCTOR)
                routineLevel = stmt.level;

            switch (stmt.stmtType)
            {
                // Emitters called here without an if (LetStmt, AssertStmt, CallStmt, EventStmt and
                // the others) have their bool result ignored, so their false returns do not stop
                // compilation.
                case Statement.StmtType.LET:
                    LetStmt(stmt, ClassName, objName);
                    break;
                case Statement.StmtType.ASSERT:
                    AssertStmt(stmt);
                    break;
                case Statement.StmtType.CALL:
                    CallStmt(stmt);
                    break;
                case Statement.StmtType.EVENT:
                    EventStmt(stmt);
                    break;
                case Statement.StmtType.END:
                    // An END outside a class that has parameters finishes with a Throw whose
                    // operand is 0, after calling a global OnTerminate if one exists. An END
                    // inside a class, or one without parameters, emits nothing.
                    if (ClassName == "" && stmt.plist.Count > 0)
                    {
                        // A named END also defines the system global $Data, with the name as its
                        // value.
                        if (stmt.name != "")
                        {
                            SymbolDef data = new SymbolDef();
                            data.value = stmt.name;
                            data.type = SymbolTable.SCALAR;
                            data.readOnly = false;
                            data.system = true;
                            data.info = "DATA";
                            // The definition goes into the prelude's closing Nop, which is the
                            // slot the prelude's skip branch lands on, so it runs before any user
                            // code. It happens only while the slot is still that Nop, so the first
                            // named END wins and later ones leave it unchanged.
                            if (this[sysIncludeAddr].code == Instruction.NOP)
                            {
                                this[sysIncludeAddr] = Instruction.Gsym(new object[] { "$Data", data, 3 }, -1);
                            }
                        }

                        this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_EXISTS_GLOBAL, "OnTerminate" }, stmt.lineNo));
                        // The Bfa jumps to the Throw when the existence check is false. Its target
                        // is patched below, once the Throw's address is known.
                        this.Add(Instruction.Bfa(-1, stmt.lineNo));
                        int addr2 = CurrentAddr;
                        this.Add(Instruction.Lds(new object[] { "OnTerminate" }, stmt.lineNo));
                        this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));
                        this.Add(Instruction.Throw(new object[] { 0 }, stmt.lineNo));
                        // Points the Bfa at the Throw, so the path with a handler and the path
                        // without one end on the same Throw.
                        this[addr2].operand[0] = this.CurrentAddr;
                    }
                    break;
                case Statement.StmtType.PRINT:
                    PrintStmt(stmt);
                    break;
                case Statement.StmtType.IF:
                    IfStmt(stmt);
                    break;
                case Statement.StmtType.WHILE:
                    WhileStmt(stmt);
                    break;
                case Statement.StmtType.FOR:
                    ForStmt(stmt);
                    break;
                case Statement.StmtType.FOREACH:
                    ForEachStmt(stmt);
                    break;
                case Statement.StmtType.DO_WHILE:
                    DoWhileStmt(stmt);
                    break;
                case Statement.StmtType.DO_UNTIL:
                    DoUntilStmt(stmt);
                    break;
                case Statement.StmtType.GOTO:
                    GotoStmt(stmt);
                    break;
                case Statement.StmtType.GOSUB:
                    GosubStmt(stmt);
                    break;
                // Sub and METHOD_S compile as routines without a value, so SubStmt adds Cls 1
                // before the Ret. FUNCTION, METHOD_F and CONSTRUCTOR pass true and leave their
                // value on the stack.
                case Statement.StmtType.SUB:
                    if (!SubStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.METHOD_S:
                    if (!SubStmt(stmt, false, ClassName))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.FUNCTION:
                    if (!SubStmt(stmt, true, ClassName))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.METHOD_F:
                    if (!SubStmt(stmt, true))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.CONSTRUCTOR:
                    if (!SubStmt(stmt, true))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.RETURN:
                    // The return value, if any, is pushed before the Leaves, so it stays on the
                    // stack across them.
                    if (stmt.exprs.Count > 0)
                    {
                        addExprCode(stmt.exprs[0], objName);
                    }
                    // SubStmt compiles a Return placed directly in a routine body itself, so this
                    // case handles a Return nested in a block. For example, with the routine at
                    // level r, a Return inside an If body at level r + 2 emits one Leave, for the
                    // If's Enter, before the Br -10.
                    if (routineLevel >= 0)
                    {
                        // Inside a Sub the blocks opened in its body are left, then the Sub ends
                        // through its own Leave (the Br -10 that SubStmt points there).
                        for (int i = routineLevel + 1; i < stmt.level; i++)
                        {
                            Add(Instruction.Leave(stmt.lineNo));
                        }
                        Add(Instruction.Br(-10, stmt.lineNo));
                    }
                    else
                    {
                        // Outside any routine, which includes an anonymous function body where
                        // routineLevel is reset to -1, a plain Ret is emitted.
                        Add(Instruction.Ret(stmt.lineNo));
                    }
                    break;
                case Statement.StmtType.EXIT:
                    ExitStmt(stmt);
                    break;
                case Statement.StmtType.CONTINUE:
                    ContinueStmt(stmt);
                    break;
                case Statement.StmtType.RAISE:
                    RaiseStmt(stmt);
                    break;
                case Statement.StmtType.DIM:
                    DimStmt(stmt);
                    break;
                case Statement.StmtType.CONST:
                    DimStmt(stmt, true);
                    break;
                case Statement.StmtType.SHARED:
                    DimStmt(stmt, false, true);
                    break;
                case Statement.StmtType.ENUM:
                    EnumStmt(stmt);
                    break;

                case Statement.StmtType.IMPORTS:
                    ImportsStmt(stmt);
                    break;
                case Statement.StmtType.NOP:
                    Add(Instruction.Nop(stmt.lineNo));
                    break;
                case Statement.StmtType.SELECT:
                    SelectStmt(stmt);
                    break;
                case Statement.StmtType.BLOCK:
                    BeginStmt(stmt);
                    break;
                case Statement.StmtType.MODULE:
                    if (!ModuleStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.CLASS:
                    if (!ClassStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.TRY:
                    if (!TryStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.SHELL:
                    if (!ShellStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.USING:
                    if (!UsingStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.SYNCHRONIZED:
                    if (!SynchronizedStmt(stmt))
                    {
                        return false;
                    }
                    break;
                case Statement.StmtType.SYSTEM:
                    {
                        // The mode is the literal value of the first expression and must be an
                        // int, as the unboxing cast requires. Mode 0 marks the current end of the
                        // code as the end of the prelude, which hides it from ToString. Any other
                        // mode emits nothing.
                        int mode = (int)getExprValue(stmt.exprs[0]);
                        switch (mode)
                        {
                            case 0:
                                sysIncludeAddr = CurrentAddr;
                                break;
                        }
                    }
                    break;
                // Include statements produce no code here.
                case Statement.StmtType.INCLUDE:
                    break;
                default:
                    // An unknown statement type logs IL001, and apply then also logs IL002 for the
                    // same line.
                    logger.error(stmt.lineNo, StageName, "IL001", "");
                    return false;
            }
            loopLevel = outerLoop;
            routineLevel = outerRoutine;
            return true;
        }

        /// <summary>
        /// Compiles an assignment. For "=", the right side is emitted first, then the store: a
        /// scalar store, an element store into a list or hash, a field write, or a property set on
        /// an object. A compound operator loads the target, pushes one operand, applies the
        /// operator and stores the result back. Both forms append a RefSymbol for the target,
        /// except the property-set path.
        /// </summary>
        private bool LetStmt(Statement stmt, string ClassName = "", string objSymbol = "")
        {
            List<object> lr;
            Instruction inst;
            object[] A;
            RefSymbol rsym;
            Factor main;
            object[] var;
            string varName;
            string classObjSymbol;

            if (stmt.letOperator == "=")
            {
                main = new Factor(logger);
                main.lineNo = stmt.lineNo;
                main.type = null;
                main.name = new Factor.Name(logger);

                //Variable part

                var = stmt.getVariable();
                // Used as [name, index, global]. The index is a negative int for a plain variable,
                // a non-negative int for a constant index, an Expr for a computed index, and any
                // other value for a hash key.
                varName = (string)var[0];

                Expr tex;

                //parseRightExpr: 右辺（RightExpr）の解析

                tex = stmt.exprs[0];
                // The right side is emitted in RPN order, so its value is on the stack before any
                // target code runs.
                lr = tex.toRPN();

                classObjSymbol = objSymbol; // name of class object 

                foreach (object obj in lr)
                {
                    if (obj is Factor)
                    {
                        Factor tf = (Factor)obj;
                        // A New of a user class, one whose qualifier contains neither System. nor
                        // Microsoft., makes the target variable the receiver symbol. Field
                        // references compiled in the rest of that right side then address the
                        // object being created.
                        if (tf.name != null && tf.name.name.ToUpper().Equals("NEW") &&
                            tf.name.outerNames.IndexOf("System.") < 0 && tf.name.outerNames.IndexOf("Microsoft.") < 0)
                        {
                            classObjSymbol = varName;
                        }
                    }

                    // LetStmt true makes a comparison produce a value (Cmp) rather than a branch,
                    // so x = a > b stores a truth value.
                    inst = toILInst(obj, classObjSymbol, true);

                    if (inst != null)
                    {
                        Add(inst);
                    }
                }

                //modify parentname

                varName = memberName(varName);

                //make symbol list

                main.name.wrap(varName);
                // The global flag from the variable decides between Sts and Stl below.
                main.name.global = (bool)var[2];
                main.global = main.name.global;

                if (var[1] is int)
                {
                    if ((int)var[1] < 0) // SCALAR or LIST
                    {
                        main.value = null;
                        //if function
                        Factor rTopfact = (Factor)tex.terms[0].factors[0];
                        if (rTopfact.ftype == Factor.FactorType.ANONYMOUS_F)
                        {
                            main.ftype = rTopfact.ftype;
                            // The symbol's location is the last instruction emitted so far, which
                            // is the end of the right side.
                            rsym = new RefSymbol(varName,RefSymbolType.ANONYMOUS_F, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                        }
                        //if sub
                        else if (rTopfact.ftype == Factor.FactorType.ANONYMOUS_S)
                        {
                            main.ftype = rTopfact.ftype;
                            rsym = new RefSymbol(varName, RefSymbolType.ANONYMOUS_S, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                        }
                        else
                        {
                            rsym = new RefSymbol(varName, RefSymbolType.VAR, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                        }
                    }
                    else //ARRAY
                    {
                        // A constant index. The Factor records it, and an Ldc pushes it after the
                        // value, which gives the value, then the index, then the collection for
                        // the Coll below. For example, a(3) = v pushes v, 3, then a.
                        main.value = (int)var[1];
                        main.ftype = Factor.FactorType.ARRAY;
                        main.type = typeof(object[]);
                        rsym = new RefSymbol(varName, RefSymbolType.ARRAY, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                        Add(Instruction.Ldc(main.value, stmt.lineNo));
                    }
                }
                else if (var[1] is Expr) // ARRAY by Expr
                {
                    Expr te = (Expr)var[1];
                    // The index expression is emitted with LetStmt true, after the value. A first
                    // factor typed String makes the target a HASH; any other type makes it an
                    // ARRAY.
                    AddInstructions(te);
                    Factor tf = (Factor)te.terms[0].factors[0];
                    if (tf.type == typeof(String))
                    {
                        rsym = new RefSymbol(varName, RefSymbolType.HASH, stmt.level, typeof(string), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                    }
                    else
                    {
                        rsym = new RefSymbol(varName, RefSymbolType.ARRAY, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                    }
                }
                else // HASH
                {
                    // Any other index form is treated as a hash key and kept in the Factor's
                    // value. The store then goes through the Sts or Stl path with that Factor as
                    // its operand.
                    main.value = var[1];
                    main.ftype = Factor.FactorType.HASH;
                    main.type = typeof(Dictionary<object, object>);
                    rsym = new RefSymbol(varName, RefSymbolType.HASH, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared, stmt.pRivate);
                }

                //make Add() List

                // obj.member = value sets a member of an object variable (a lower-case first part).
                if (main.name.Count > 1 && char.IsLower(main.name.outerNames[0]) && var[1] is int && (int)var[1] < 0)
                {
                    var value = new Factor.ParamList(logger);
                    value.Add("0", tex);
                    // Invoke operands throughout this class are laid out as [member name,
                    // parameters, object local name, type or namespace name, mode].
                    Add(Instruction.Invoke(new object[] { main.name.name, value, main.name.outerNames, null, Interpreter.INVOKE_SET_PROP }, stmt.lineNo));
                    Add(Instruction.Cls(1, stmt.lineNo));
                    return true;
                }

                // A target starting with "@" is an instance field. Setobj writes it into the
                // object held in classObjSymbol, and the Stl then stores the stack top back into
                // that same local.
                if (varName.IndexOf("@") == 0)
                {
                    A = new object[2];
                    A[0] = varName;
                    A[1] = classObjSymbol;
                    this.Add(Instruction.Setobj(A, stmt.lineNo));
                    //for return value of new
                    inst = Instruction.Stl(new object[] { classObjSymbol }, stmt.lineNo);
                    Add(inst);
                }
                else
                {
                    // Element stores, for a non-negative int index or an Expr index. The
                    // collection is loaded under the raw name from getVariable, not its memberName
                    // form, as a local or a global according to the flag.
                    if (var[1] != null && (var[1] is int && (int)var[1] >= 0) || var[1] is Expr) //arrays/hashes
                    {
                        string v = (string)var[0];
                        if (!(bool)var[2])
                        {
                            Add(Instruction.Ldl(new object[] { v }, stmt.lineNo));
                        }
                        else
                        {
                            Add(Instruction.Lds(new object[] { v }, stmt.lineNo));
                        }

                        if (var[1] is int)
                        {
                            Add(Instruction.Coll(new object[] { Interpreter.COLL_LIST, Interpreter.COLL_SET }, stmt.lineNo));
                        }
                        else if (var[1] is Expr)
                        {
                            Expr vexp = (Expr)var[1];
                            Factor vfct = (Factor)vexp.terms[0].factors[0];
                            // The list or hash choice here comes from the index's first factor: no
                            // type or int means a list set, and any other type means a hash set.
                            // So an index factor typed int sets a list element, and one typed
                            // String sets a hash entry.
                            if (vfct.type == null || vfct.type == typeof(int))
                            {
                                Add(Instruction.Coll(new object[] { Interpreter.COLL_LIST, Interpreter.COLL_SET }, stmt.lineNo));
                            }
                            else
                            {
                                Add(Instruction.Coll(new object[] { Interpreter.COLL_HASH, Interpreter.COLL_SET }, stmt.lineNo));
                            }
                        }
                        else
                        {
                            Add(Instruction.Coll(new object[] { Interpreter.COLL_HASH, Interpreter.COLL_SET }, stmt.lineNo));
                        }
                    }
                    else
                    {
                        // Plain variables store with the Factor itself as the operand, carrying
                        // its name, kind and type, rather than a name string.
                        if (main.global)
                        {
                            inst = Instruction.Sts(new object[] { main }, stmt.lineNo);
                        }
                        else
                        {
                            inst = Instruction.Stl(new object[] { main }, stmt.lineNo);
                        }
                        Add(inst);
                    }
                }
                // Every assignment appends a new entry, even when the name is already known, and
                // first-match lookups keep using the oldest entry.
                symbolList.Add(rsym);
            }
            else // "+=""-=""*=""/="
            {
                main = new Factor(logger);
                main.lineNo = stmt.lineNo;
                main.name = new Factor.Name(logger);

                var = stmt.getVariable();
                main.global = (bool)var[2];
                varName = (string)var[0];
                // A reference to an instance field is qualified by the receiver symbol as
                // "receiver.@x". The load and store below use the outer names as the receiver and
                // the last part as the field.
                if (varName[0] == '@') // reference object variable
                {
                    varName = objSymbol + "." + varName;
                }
                else
                {
                    varName = memberName(varName);
                }
                main.name.wrap(varName);
                main.value = null;
                main.ftype = Factor.FactorType.SCALAR;

                // The target of a compound assignment is always recorded as a VAR at the current
                // statement level.
                rsym = new RefSymbol(varName, RefSymbolType.VAR, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared,stmt.pRivate);
                this.symbolList.Add(rsym);

                Expr te = stmt.exprs[0];

                // The operand must be a single factor. For example, x += 1 and x += y are
                // accepted, while x += y + 1 logs IL006 and emits nothing more.
                if (te.terms.Count != 1 || te.terms[0].factors.Count != 1)
                {
                    logger.error(stmt.lineNo, StageName, "IL006", "");
                    return false;
                }

                Factor tf = (Factor)te.terms[0].factors[0];

                // The operand's type comes from a literal's runtime type, or from the collection
                // type for an array or hash operand. Otherwise it stays unset.
                if (tf.value != null)
                {
                    main.type = tf.value.GetType();
                }
                else if (tf.ftype == Factor.FactorType.ARRAY)
                {
                    main.type = typeof(object[]);
                }
                else if (tf.ftype == Factor.FactorType.HASH)
                {
                    main.type = typeof(Dictionary<object, object>);
                }

                // Loads the target's current value the same way it will be stored back: a global
                // by its full name, an instance field through the receiver plus Getobj, or a
                // local.
                if (main.global)
                {
                    Add(Instruction.Lds(new object[] { main.name.ToString() }, stmt.lineNo));
                }
                else
                {
                    if (main.name.name.IndexOf("@") == 0)
                    {
                        // instance var.
                        Add(Instruction.Ldl(new object[] { main.name.outerNames }, stmt.lineNo));
                        Add(Instruction.Getobj(new object[] { main.name.name }, stmt.lineNo));
                    }
                    else
                    {
                        Add(Instruction.Ldl(new object[] { main.name.ToString() }, stmt.lineNo));
                    }
                }

                // A non-literal operand is loaded through Ldl with its Factor, so the factor's own
                // name and kind reach the interpreter.
                if ((int)tf.ftype == 0) // Scalar 
                {
                    Add(Instruction.Ldc(new object[] { tf.value }, stmt.lineNo));
                }
                else // list or hash
                {
                    Add(Instruction.Ldl(new object[] { tf }, stmt.lineNo));
                }

                // The current value is below the operand on the stack, so Sub and Div compute
                // target minus operand and target divided by operand. For example, x -= 2 with x
                // equal to 10 leaves 8.
                switch (stmt.letOperator)
                {
                    case "+=":
                        Add(Instruction.Add(stmt.lineNo));
                        break;
                    case "-=":
                        Add(Instruction.Sub(stmt.lineNo));
                        break;
                    case "*=":
                        Add(Instruction.Mul(stmt.lineNo));
                        break;
                    case "/=":
                        Add(Instruction.Div(stmt.lineNo));
                        break;
                }

                // The store mirrors the load: Sts by full name, Setobj with the member and the
                // receiver text for a field, or Stl.
                if (main.global)
                {
                    Add(Instruction.Sts(new object[] { main.name.ToString() }, stmt.lineNo));
                }
                else
                {
                    if (main.name.name.IndexOf("@") == 0)
                    {
                        Add(Instruction.Setobj(new object[] { main.name.name, main.name.outerNames.ToString() }, stmt.lineNo));
                    }
                    else
                    {
                        Add(Instruction.Stl(new object[] { main.name.ToString() }, stmt.lineNo));
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// CallStmt
        /// </summary>
        private bool CallStmt(Statement stmt)
        {
            object[] seq;

            // A plain name, other than a Self call inside a method, is a local call of a routine
            // or of a callable variable. Dotted names, and "@" calls inside methods, go to the
            // other branch.
            if (stmt.name.IndexOf('.') < 0 && !(stmt.name.IndexOf('@') == 0 && objName != ""))
            {
                // meaning it is function or subroutine

                RefSymbol sym = ExtendMethods.getRefSymbol(this.symbolList, stmt.name);
                // A parameter holding a function value. Its arguments are pushed from exprs, then
                // the parameter itself, and SYSCALL_CALL_ANONYMOUS runs it. The anonymous-variable
                // form below reads its arguments from plist instead, under the keys "0", "1" and
                // so on.
                if (sym != null && sym.symType == RefSymbolType.PARAM_VAR)
                {
                    for (int i = 0; i < stmt.exprs.Count; i++)
                    {
                        addExprCode(stmt.exprs[i]);
                    }
                    Add(Instruction.Ldl(new object[] { stmt.name }, stmt.lineNo));
                    Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));
                }
                else
                if (sym != null && sym.symType == RefSymbolType.ANONYMOUS_S)
                {
                    for (int i = 0; i < stmt.plist.Count; i++)
                    {
                        Expr te = (Expr)stmt.plist[i.ToString()];
                        this.addExprCode(te);
                    }
                    // Variables holding anonymous subs are loaded as globals here.
                    Add(Instruction.Lds(new object[] { stmt.name }, stmt.lineNo));
                    Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));
                }
                else
                {
                    // A named routine called with no arguments. The Brs carries [target, return
                    // address]. The return address is computed before the Brs is added, so
                    // CurrentAddr + 2 is the Cls that follows it. For example, with CurrentAddr at
                    // 19 the Brs lands at 20 and returns to the Cls at 21.
                    if (stmt.exprs.Count == 0)
                    {
                        seq = new object[2];
                        seq[1] = this.CurrentAddr + 2; // save return address
                        if (stmt.name == "")
                        {
                            seq[0] = -1;
                        }
                        else
                        {
                            // A routine already compiled supplies its Enter address. A routine
                            // compiled later leaves -1 here, and the brsAddr record lets
                            // setSubLocations point the Brs at it once all code exists.
                            int index = this.getRefSymbolIndex(stmt.name);
                            if (index >= 0)
                            {
                                seq[0] = symbolList[index].location; // set label
                            }
                            else
                            {
                               seq[0] = -1;
                            }
                        }
                        this.Add(Instruction.Brs(seq, stmt.lineNo));
                        this.brsAddr.Add(CurrentAddr, stmt.name);
                        this.Add(Instruction.Cls(1, stmt.lineNo)); // return code 1.
                    }
                    else
                    {
                        // With arguments, the target is looked up first, the arguments are pushed
                        // next, and only then is the return address taken, so it still names the
                        // Cls after the Brs.
                        seq = new object[2];

                        if (stmt.name == "")
                        {
                            seq[0] = -1;
                        }
                        else
                        {
                            int index = this.getRefSymbolIndex(stmt.name);
                            if (index >= 0)
                            {
                                seq[0] = symbolList[index].location;
                            }
                            else
                            {
                                seq[0] = -1;
                            }
                        }

                        for (int i = 0; i < stmt.exprs.Count; i++)
                        {
                            addExprCode(stmt.exprs[i]);
                        }
                        seq[1] = this.CurrentAddr + 2; // save return address 
                        this.Add(Instruction.Brs(seq, stmt.lineNo));
                        this.brsAddr.Add(CurrentAddr, stmt.name);
                        this.Add(Instruction.Cls(1, stmt.lineNo)); // return code 1.
                    }
                }
            }
            else
            {
                //call Module.method
                RefSymbolType stype = getRefSymbolType(stmt.name);
                if (stype == RefSymbolType.ERROR)
                {
                    object[] seq2 = new object[5];
                    // The last dotted part is the member and the rest is its qualifier. For
                    // example, "Console.Write" gives the member Write with Console as the type
                    // name. "obj.run" gives the member run on the object in local obj, because a
                    // lower-case first character selects the object slot.
                    string[] names = stmt.name.Split('.');
                    seq2[0] = names[names.Length - 1];
                    seq2[1] = stmt.plist;
                    string outerNames = "";

                    for (int i = 0; i < names.Length - 1; i++)
                    {
                        outerNames += names[i];
                        if (i < names.Length - 2)
                        {
                            outerNames += ".";
                        }
                    }

                    // Arguments are pushed in order from plist, which the Invoke also carries as
                    // its parameter list.
                    for (int i = 0; i < stmt.plist.Count; i++)
                    {
                        this.addExprCode((Expr)stmt.plist[i.ToString()]);
                    }

                    if (outerNames.Length > 0 && char.IsLower(outerNames[0]))
                    {
                        seq2[2] = outerNames;
                        seq2[3] = null;
                    }
                    else
                    {
                        seq2[2] = null;
                        seq2[3] = outerNames;
                    }
                    // Self.Method() inside a method calls it on the receiving object.
                    if (stmt.name.IndexOf('@') == 0)
                    {
                        seq2[0] = stmt.name.Substring(1);
                        seq2[2] = objName;
                    }
                    seq2[4] = Interpreter.INVOKE_METHOD;

                    this.Add(Instruction.Invoke(seq2, stmt.lineNo));
                    this.Add(Instruction.Cls(1, stmt.lineNo)); // return code 1.
                }
                else
            if (stype == RefSymbolType.SUB)
                {
                    // A known Sub is called directly at its recorded location. This site is not
                    // added to brsAddr, so setSubLocations never rewrites it.
                    int index = getRefSymbolIndex(stmt.name);
                    if (index < 0)
                    {
                        return false;
                    }
                    seq = new object[2];
                    seq[0] = symbolList[index].location;
                    for (int i = 0; i < stmt.exprs.Count; i++)
                    {
                        addExprCode(stmt.exprs[i]);
                    }
                    seq[1] = this.CurrentAddr + 2; // save return address 
                    this.Add(Instruction.Brs(seq, stmt.lineNo));
                    this.Add(Instruction.Cls(1, stmt.lineNo)); // return code 1.
                }
                else
            if (stype == RefSymbolType.ANONYMOUS_S)
                {
                    for (int i = 0; i < stmt.plist.Count; i++)
                    {
                        Expr te = (Expr)stmt.plist[i.ToString()];
                        this.addExprCode(te);
                    }
                    Add(Instruction.Lds(new object[] { stmt.name }, stmt.lineNo));
                    Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));
                }
                else
            if (stype == RefSymbolType.METHOD_S ||
                    stype == RefSymbolType.METHOD_F)
                {
                    // Method symbols are called by a Brs that carries only the dotted name, with
                    // no address and no return slot, and with no Cls 1 after it.
                    for (int i = 0; i < stmt.plist.Count; i++)
                    {
                        Expr ex = (Expr)stmt.plist[i.ToString()];
                        this.addExprCode(ex);
                    }
                    this.Add(Instruction.Brs(new object[] { stmt.name }, stmt.lineNo));
                }
                else
                {
                    // Any other known kind returns false. applyStmt ignores that result, and
                    // nothing is emitted for the call.
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// EventStmt
        /// </summary>
        private bool EventStmt(Statement stmt)
        {
            bool ret = true;
            RefSymbolType stype = getRefSymbolType(stmt.name);

            // An event held in an array of handlers calls each handler with the event's argument,
            // walking the array from its last index down to 0. With three handlers the counter
            // takes 2, 1 and 0, and then -1 ends the loop. An empty array starts at -1 and calls
            // nothing.
            if (stype == RefSymbolType.ARRAY)
            {
                // Unique names for the array's length and the counter, so nested handlers do not
                // collide.
                string length_sym = Guid.NewGuid().ToString();
                string counter_sym = Guid.NewGuid().ToString();

                // At level 0 the array and the two helper values are globals; inside a block they
                // are locals. Every load and store below follows the same choice.
                if (stmt.level == 0)
                {
                    // fetch array
                    Add(Instruction.Lds(new object[] { stmt.name }, stmt.lineNo));
                }
                else
                {
                    // fetch array
                    Add(Instruction.Ldl(new object[] { stmt.name }, stmt.lineNo));
                }

                // array length
                Add(Instruction.Coll(new object[] { Interpreter.COLL_LIST, Interpreter.COLL_LENGTH }, stmt.lineNo));

                // save length
                if (stmt.level == 0)
                {
                    Add(Instruction.Sts(new object[] { length_sym }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Stl(new object[] { length_sym }, stmt.lineNo));
                }
                // calc index
                if (stmt.level == 0)
                {
                    Add(Instruction.Lds(new object[] { length_sym }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Ldl(new object[] { length_sym }, stmt.lineNo));
                }

                // get count 
                Add(Instruction.Ldc(new object[] { 1 }, stmt.lineNo));

                // inloop is the Ldc 1. The back branch returns here with the counter on the stack,
                // so each pass pushes 1 and subtracts, which decrements the counter.
                int inloop = CurrentAddr;

                Add(Instruction.Sub(stmt.lineNo));

                // save index
                if (stmt.level == 0)
                {
                    Add(Instruction.Sts(new object[] { counter_sym }, stmt.lineNo));
                    Add(Instruction.Lds(new object[] { counter_sym }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Stl(new object[] { counter_sym }, stmt.lineNo));
                    Add(Instruction.Ldl(new object[] { counter_sym }, stmt.lineNo));
                }

                // if,0 -> exit
                Add(Instruction.Ldc(new object[] { 0 }, stmt.lineNo));
                // Exits when the counter is below 0, and its -1 operand is patched to the closing
                // Nop. Because this is a Blt and not a Br, setPendingAddress never takes it for a
                // Continue.
                Add(Instruction.Blt(-1, stmt.lineNo));
                int exitloop = CurrentAddr;

                if (stmt.level == 0)
                {
                    Add(Instruction.Lds(new object[] { counter_sym }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Ldl(new object[] { counter_sym }, stmt.lineNo));
                }

                // The argument is the literal value of the event expression's first factor.
                Factor main = (Factor)stmt.exprs[0].terms[0].factors[0];

                // get item
                if (stmt.level == 0)
                {
                    Add(Instruction.Lds(new object[] { stmt.name }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Ldl(new object[] { stmt.name }, stmt.lineNo));
                }

                // Coll get takes the counter and the array and leaves the handler, and the
                // argument is pushed after it.
                Add(Instruction.Coll(new object[] { Interpreter.COLL_LIST, Interpreter.COLL_GET }, stmt.lineNo));

                Add(Instruction.Ldc(new object[] { main.value }, stmt.lineNo));

                // Swaps the handler and the argument so the handler is on top. This is the same
                // order as every other anonymous call: arguments first, callee last.
                Add(Instruction.Xchg(stmt.lineNo));

                Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));

                if (stmt.level == 0)
                {
                    // The counter is loaded again, so the Ldc 1 and Sub at inloop compute the next
                    // index.
                    Add(Instruction.Lds(new object[] { counter_sym }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Ldl(new object[] { counter_sym }, stmt.lineNo));
                }

                // decrement counter
                Add(Instruction.Br(inloop, stmt.lineNo));

                Add(Instruction.Nop(stmt.lineNo));

                base[exitloop].operand[0] = CurrentAddr;
            }
            else if (stype == RefSymbolType.ANONYMOUS_S)
            {
                // A single anonymous sub is called once, with the first expression as its
                // argument.
                this.addExprCode((Expr)stmt.exprs[0]);
                if (stmt.level == 0)
                {
                    Add(Instruction.Lds(new object[] { stmt.name }, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Ldl(new object[] { stmt.name }, stmt.lineNo));
                }
                 Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, stmt.lineNo));
            }
            else
            {
                // Any other symbol kind emits nothing and returns false.
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Prints only the first expression. Comparisons are compiled as values (LetStmt true), and
        /// the value is passed to the Call named by PrintAssyName and PrintMethodName.
        /// </summary>
        private void PrintStmt(Statement stmt)
        {
            {
                Instruction inst;
                Expr te = stmt.exprs[0];
                List<object> lr = te.toRPN();

                foreach (object obj in lr)
                {
                    inst = toILInst(obj, "", true);

                    if (inst != null)
                    {
                        Add(inst);
                    }
                }

                Add(Instruction.Call(new object[] { this.PrintAssyName, this.PrintMethodName }, stmt.lineNo));
            }
        }

        /// <summary>
        /// Emits the condition, then a branch over the failure path, then the failure path itself:
        /// it prints "Asserted on" with the line number through System.Console.WriteLine and
        /// executes Throw 0.
        /// </summary>
        private bool AssertStmt(Statement stmt)
        {
            Expr te = stmt.exprs[0];
            List<object> lr = te.toRPN();

            foreach (object obj in lr)
            {
                // Compiled with LetStmt false, so a single comparison ends in its own branch
                // instruction, and that branch becomes the skip branch.
                Instruction inst = toILInst(obj);
                if (inst != null)
                {
                    this.Add(inst);
                }
            }

            int jmppoint = 0;

            // An expression that is not boolean is compared with 0 by an added Bne, so any
            // non-zero value passes.
            if (!te.boolean)
            {
                this.Add(new Instruction(Instruction.LDC, new object[] { 0 }, stmt.lineNo));
                this.Add(new Instruction(Instruction.BNE, new object[1], stmt.lineNo));
            }
            // jmppoint is the test branch. It is not reversed, so a true assertion skips the
            // message and the Throw.
            jmppoint = CurrentAddr;

            object[] seq2 = new object[] { "Asserted on " + stmt.lineNo.ToString() };
            this.Add(new Instruction(Instruction.LDC, seq2, stmt.lineNo));

            seq2 = new object[] { "System.Console", "WriteLine" };
            this.Add(new Instruction(Instruction.CALL, seq2, stmt.lineNo));

            this.Add(new Instruction(Instruction.THROW, new object[] { 0 }, stmt.lineNo));
            // The skip target is the instruction after the Throw. For example, Assert x > 0 emits
            // a Bgt to that address, so the message prints only when x > 0 is false.
            this[jmppoint].operand[0] = CurrentAddr + 1;

            return true;
        }

        /// <summary>
        /// Compiles a Sub, Function, method or constructor inline, wrapped so that straight-line
        /// execution jumps over it. The layout is: a Br past the routine, the Enter (the entry
        /// address), receiver and parameter binding, the body, Leave, Cls 1 for routines with no
        /// value, Ret, Nop. Every Return in the body becomes a Br to the Leave. Returns false when
        /// a parameter with a default comes before one without, or when a body statement fails.
        /// </summary>
        private bool SubStmt(Statement stmt, bool func = false, string ClassName = "")
        {
            // Jumps over the whole routine. It is patched to the closing Nop at the end.
            Add(Instruction.Br(-1, stmt.lineNo));

            Block block;
            int i;
            int enterpoint = CurrentAddr;

            Add(Instruction.Enter(stmt.lineNo));

            // The qualified name maps to the Enter address. A second routine with the same
            // qualified name makes Dictionary.Add throw.
            symbolAddr.Add(stmt.parentName == "" ? stmt.name : stmt.parentName + "." + stmt.name, CurrentAddr);

            RefSymbol rsym;
            int jmppoint = CurrentAddr;
            string objName = "";

            // An instance method stores the value on top of the stack at entry in a fresh
            // GUID-named local. That local is the receiver: toILInst and CallStmt read fields and
            // make Self calls through it.
            if (stmt.sHared == false)
            {
                if (stmt.stmtType == Statement.StmtType.METHOD_F ||
                    stmt.stmtType == Statement.StmtType.METHOD_S)
                {
                    objName = Guid.NewGuid().ToString();
                    Add(Instruction.Stl(new object[] { objName }, stmt.lineNo));
                }
            }

            // parameters
            if (stmt.plist != null)
            {
                if (stmt.plist.Count > 0)
                {
                    bool fixedparamMode = true;
                    // Arguments arrive with the last one on top, so parameters are stored from
                    // last to first. The backward scan rejects a parameter with a default that
                    // comes before one without: (a, b = 1) compiles, while (a = 1, b) makes
                    // SubStmt return false.
                    for (i = stmt.plist.Count - 1; i >= 0; i--)
                    {
                        Expr e = (Expr)stmt.plist[i.ToString()];

                        if (e.terms[0].factors.Count == 1)
                        {
                            // parameter without default value
                            fixedparamMode = false;
                            Factor f = (Factor)e.terms[0].factors[0];
                            Add(Instruction.Stb(new object[] { f.name.ToString() }, stmt.lineNo));
                            // Parameters get level 1, so applyStmt drops them once code at level 0
                            // follows the routine.
                            rsym = new RefSymbol(f.name.ToString(), RefSymbolType.PARAM_VAR,
                                1, typeof(object), -1, false, false,false);
                            symbolList.Add(rsym);
                        }
                        else
                        {
                            // parameter with default value
                            if (!fixedparamMode)
                            {
                                return false;
                            }
                            fixedparamMode = true;
                            Factor f = (Factor)e.terms[0].factors[0];
                            Factor fdef = (Factor)e.terms[0].factors[1]; // default value
                            // Checks whether this argument (the i+1th) is absent. When it was
                            // passed, Bfa skips loading the default and storing it.
                            Add(Instruction.Empty(new object[] { i + 1 }, stmt.lineNo));
                            Add(Instruction.Bfa(-1, stmt.lineNo)); // checks if function has arguments
                            int PointExistsNoArg = CurrentAddr;
                            Add(Instruction.Ldc(new object[] { fdef }, stmt.lineNo));
                             Add(Instruction.Stb(new object[] { f }, stmt.lineNo));
                            // The Bfa's target is the Stb itself. When the argument was passed,
                            // only the Ldc of the default is skipped, and the Stb still stores the
                            // passed value from the stack.
                            this[PointExistsNoArg].operand[0] = CurrentAddr;
                            rsym = new RefSymbol(f.name.ToString(),
                                RefSymbolType.PARAM_VAR, 1, typeof(object), -1, false, false,false);
                            symbolList.Add(rsym);
                        }
                    }
                }
            }

            string newObjectSym = Guid.NewGuid().ToString();

            // A constructor loads the class global with an extra operand 1 and keeps the result in
            // a fresh local. That local becomes the receiver for the body and is pushed at the end
            // as the return value.
            if (stmt.stmtType == Statement.StmtType.CONSTRUCTOR)
            {
                Add(Instruction.Lds(new object[] { stmt.parentName, 1 }, stmt.lineNo));
                Add(Instruction.Stl(new object[] { newObjectSym }, stmt.lineNo));
                objName = newObjectSym; // as return value
            }

            // The symbol is known before the body, so the body can call the routine itself.
            string name = (stmt.parentName == "" ? stmt.name : (stmt.parentName + "." + stmt.name));


            // Top-level routines are recorded as FUNCTION or SUB, and routines with a parent as
            // METHOD_F or METHOD_S. Level 0 keeps the entry in scope for the rest of the program,
            // and the location is the Enter.
            if (func)
            {
                if (stmt.parentName == "")
                {
                    rsym = new RefSymbol(name, RefSymbolType.FUNCTION, 0, null, jmppoint, true, stmt.sHared,stmt.pRivate);
                }
                else
                {
                    rsym = new RefSymbol(name, RefSymbolType.METHOD_F, 0, null, jmppoint, true, stmt.sHared,stmt.pRivate);
                }
            }
            else
            {
                if (stmt.parentName == "")
                {
                    rsym = new RefSymbol(name, RefSymbolType.SUB, 0, null, jmppoint, true, stmt.sHared,stmt.pRivate);
                }
                else
                {
                    rsym = new RefSymbol(name, RefSymbolType.METHOD_S, 0, null, jmppoint, true, stmt.sHared,stmt.pRivate);
                }
            }

            symbolList.Add(rsym);

            block = stmt.blocks[0];

            // CodeStart marks the body's first instruction, where the Return patch below starts
            // its scan. The receiver and the class name are set for the body and cleared
            // afterwards.
            int CodeStart = Count;
            this.objName = objName;
            className = stmt.parentName;

            foreach (Statement ST in block)
            {
                // A Return placed directly in the body has no blocks to leave, so it is compiled
                // here: the value is pushed and a Br -10 follows. Returns nested in blocks go
                // through the RETURN case of applyStmt instead.
                if( ST.stmtType == Statement.StmtType.RETURN )
                {
                    if (ST.exprs.Count > 0)
                    {
                        List<object> lr = ST.exprs[0].toRPN();
                        Instruction inst;
                        foreach (object obj in lr)
                        {
                            inst = toILInst(obj, objName);
                            if (inst != null)
                            {
                                Add(inst);
                            }
                        }
                    }
                    Add(Instruction.Br(-10, stmt.lineNo)); // set encoded address
                }
                else
                if (!applyStmt(ST, "", objName))
                {
                    return false;
                }
            }

            this.objName = className = "";
            if (stmt.stmtType == Statement.StmtType.CONSTRUCTOR)
            {
                Add(Instruction.Ldl(new object[] { newObjectSym }, stmt.lineNo));
            }

            // The last instruction is copied and the copy is then overwritten with a Leave, so the
            // net effect is one Leave appended after the body, and after the constructor's result
            // load.
            Add(this[CurrentAddr].dup());
            this[CurrentAddr] = Instruction.Leave(stmt.lineNo);

            // CodeEnd is that Leave, the target of every Br -10.
            int CodeEnd = CurrentAddr;

            if (!func)
            {
                // Routines without a value push 1 as their result, after the Leave and before the
                // Ret.
                Add(Instruction.Cls(1, stmt.lineNo));
            }

            Add(Instruction.Ret(stmt.lineNo));
            Add(Instruction.Nop(stmt.lineNo));

            // The skip Br at the start now lands on the closing Nop.
            this[enterpoint].operand[0] = CurrentAddr;

            // Only int operands equal to -10 are changed. The code -10 is distinct from -1 and -2,
            // so an enclosing loop's setPendingAddress leaves Returns alone. Br copies that
            // TryStmt places inside the body also fall within this range.
            for (i = CodeStart; i < CodeEnd; i++)
            {
                Instruction I = this[i];
                if (I.code == Instruction.BR && I.operand[0] is int && (int)I.operand[0] == -10)
                {
                    I.operand[0] = CodeEnd;
                }
            }



            return true;
        }

        /// <summary>
        /// Compiles If, ElseIf and Else. Each condition ends in a branch taken when it fails, and
        /// each body sits between an Enter and a Leave. Every body except the last jumps to the end
        /// through a Br 0 recorded in leaveAddress. For example, If a ... ElseIf b ... End If emits
        /// test a, its body and a Br, then test b and its body closed by a Nop. The first test's
        /// branch lands on test b, and the Br lands on the Nop.
        /// </summary>
        private bool IfStmt(Statement stmt)
        {
            List<int> leaveAddress = new List<int>();
            int ifAddress = -1;
            int elifAddress = -1;

            for (int i = 0; i < stmt.exprs.Count; i++)
            {
                Expr expr = stmt.exprs[i];
                // conditionIsValue decides whether the condition is computed as a value with a
                // branch added afterwards, or ends in its own comparison branch.
                bool value = conditionIsValue(expr);

                List<object> lr = expr.toRPN();
                foreach (object obj in lr)
                {
                    Instruction inst = toILInst(obj, "", value);
                    if (inst != null )
                    {
                        inst.lineNo = stmt.lineNo;
                        // A plain condition has its branch reversed, so it is taken when the
                        // condition is false. A negated condition keeps its comparison, skipping
                        // the body when the comparison holds. Every emitted instruction takes the
                        // statement's line number.
                        if (!expr.not)
                        {
                            inst.code = revCmp(inst.code);
                        }
                        this.Add(inst);
                    }
                }
                // A value produces no comparison branch of its own, so one is added. For a single
                // comparison the last instruction from the RPN is the branch that ifAddress
                // patches.
                if (value)
                {
                    if (expr.not)
                    {
                        this.Add(Instruction.Beq(-1, stmt.lineNo));
                    }
                    else
                    {
                        this.Add(Instruction.Bne(-1, stmt.lineNo));
                    }
                }
                // ifAddress is the branch just emitted. It is patched once the end of this body is
                // known.
                ifAddress = CurrentAddr;

                // The Enter comes after the branch, and the branch lands after the Leave, so Enter
                // and Leave stay paired on both paths.
                Add(Instruction.Enter(stmt.lineNo));

                Block block = stmt.blocks[i];

                foreach (Statement s in block)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
                if (i == stmt.exprs.Count - 1)
                {
                    this.Add(Instruction.Leave(stmt.lineNo));
                    // When an Else block is still to come, this body jumps past it. Otherwise the
                    // chain ends with a Nop, which the other Brs target.
                    if (stmt.exprs.Count < stmt.blocks.Count)
                    {
                        this.Add(Instruction.Br(0, stmt.lineNo));
                        leaveAddress.Add(CurrentAddr);
                    }
                    else
                    {
                        this.Add(Instruction.Nop(stmt.lineNo));
                    }
                }
                else
                {
                    this.Add(Instruction.Leave(stmt.lineNo));
                    this.Add(Instruction.Br(0, stmt.lineNo));
                    leaveAddress.Add(CurrentAddr);
                }
                elifAddress = CurrentAddr;
                // The branch skips to the instruction after this body's Br or Nop, which is the
                // next condition, the Else block, or the code after the If.
                if (this[ifAddress].code != Instruction.NOP)
                {
                    this[ifAddress].operand[0] = elifAddress + 1;
                }

                ifAddress = elifAddress;
            }
            // The Else block gets its own Enter and Leave, followed by a Nop that every recorded
            // Br targets.
            if (stmt.exprs.Count < stmt.blocks.Count)
            {
                this.Add(Instruction.Enter(stmt.lineNo));

                Block block = stmt.blocks[stmt.blocks.Count - 1];

                foreach (Statement s in block)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
                this.Add(Instruction.Leave(stmt.lineNo));
                this.Add(Instruction.Nop(stmt.lineNo));
                ifAddress = CurrentAddr;
            }
            foreach (int N in leaveAddress)
            {
                this[N].operand[0] = ifAddress;
            }
            return true;
        }

        /// <summary>
        /// Compiles While as Enter, test, body, a Br back to the test, and the Leave that ends the
        /// loop. The test's branch and every Exit land on the Leave; Continue lands on the test.
        /// </summary>
        private bool WhileStmt(Statement stmt)
        {
            Instruction inst = null;

            Expr expr = stmt.exprs[0];
            List<object> lr = expr.toRPN();

            Add(Instruction.Enter(stmt.lineNo));

            int jmpstart = Count;

            Factor f = (Factor)expr.terms[0].factors[0];
            // A literal False emits only a Br. It starts out aimed at itself and is repointed
            // below to the Leave, so the body never runs, and jmpstart moves past it. A literal
            // True emits no test at all, so only Exit or Goto leaves the loop.
            if (f.value is bool && ((bool)f.value) == false)
            {
                // comp always returns false so skip loop
                this.Add(Instruction.Br(jmpstart, stmt.lineNo));
                jmpstart++;
            }
            else if (!(f.value is bool) || !((bool)f.value))
            {
                // The test is reversed so its branch is taken when the condition is false.
                foreach (object obj in lr)
                {
                    inst = toILInst(obj, "", conditionIsValue(expr));
                    if (inst != null)
                    {
                        inst.code = revCmp(inst.code);
                        inst.lineNo = stmt.lineNo;
                        Add(inst);
                    }
                }

                // A value condition does not end in a branch, so a Bne (a Beq when negated) is
                // added as the exit branch.
                inst = base[CurrentAddr];
                if (inst.code != Instruction.BEQ && inst.code != Instruction.BNE && inst.code != Instruction.BGT &&
                    inst.code != Instruction.BGE && inst.code != Instruction.BLT && inst.code != Instruction.BLE)
                {
                    if (expr.not)
                    {
                        this.Add(new Instruction(Instruction.BEQ, new object[] { -1 }, -1));
                    }
                    else
                    {
                        this.Add(new Instruction(Instruction.BNE, new object[] { -1 }, -1));
                    }
                }
            }

            // enterpoint is the exit branch, or the literal-False Br. It is repointed at the Leave
            // once the Leave exists.
            int enterpoint = CurrentAddr;

            Block block = stmt.blocks[0];

            foreach (Statement s in block)
            {
                if (!applyStmt(s))
                {
                    return false;
                }
            }

            Add(Instruction.Br(jmpstart, stmt.lineNo));

            Add(Instruction.Leave(stmt.lineNo));

            if (base[enterpoint].operand != null)
            {
                this[enterpoint].operand[0] = CurrentAddr;
            }

            int jmpend = CurrentAddr;

            // Exit placeholders become the Leave, and Continue placeholders become jmpstart, the
            // test.
            setPendingAddress(jmpstart, jmpend);

            return true;
        }

        /// <summary>
        /// Compiles For. The start value is stored in the loop variable and the limit in a hidden
        /// local; then the body runs, the step is added, and the loop repeats while the variable
        /// has not passed the limit. The test comes after the body, so the body always runs at
        /// least once. For example, For i = 1 To 3 runs with 1, 2 and 3 and exits when i becomes 4,
        /// while For i = 5 To 1 runs once with 5.
        /// </summary>
        private bool ForStmt(Statement stmt)
        {
            Add(Instruction.Enter(stmt.lineNo));

            Expr expr = stmt.exprs[0];
            // The start is the literal value of the second factor of the first expression, the
            // right side of i = start.
            Factor fct = (Factor)expr.terms[0].factors[1];
            Add(Instruction.Ldc(fct.value, stmt.lineNo));
            Add(Instruction.Stl(new object[] { stmt.variable }, stmt.lineNo));

            expr = stmt.exprs[1];
            List<object> lr = expr.toRPN();
            Instruction inst = null;

            foreach (object obj in lr)
            {
                inst = toILInst(obj);
                if (inst != null)
                {
                    Add(inst);
                }
            }

            // The limit is evaluated once, before the body, and kept in a GUID-named local so
            // nested loops cannot clash.
            string guid = Guid.NewGuid().ToString();
            Add(Instruction.Stl(new object[] { guid }, stmt.lineNo));

            Block block = stmt.blocks[0];
            int jmpstart = this.Count;

            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }
            // The step is a literal from a third expression, or 1 when there is none, and it must
            // be an int for the cast. Its sign picks the test: Ble for a positive step, Bge for a
            // negative one. A step of 0 emits a Throw in place of the back branch.
            int step = 1;
            if (stmt.exprs.Count >= 3)
            {
                step = (int)getExprValue(stmt.exprs[2]);
            }

            int stepAddr = Count;
            // Adds the step, stores the variable, and reloads it to compare against the limit. For
            // example, Step -1 from 3 To 1 runs with 3, 2 and 1; then 0 fails the Bge and the loop
            // ends.
            Add(Instruction.Ldc(step, stmt.lineNo));
            Add(Instruction.Ldl(new object[] { stmt.variable }, stmt.lineNo));
            inst = Instruction.Add(stmt.lineNo);
            this.Add(inst);

            Add(Instruction.Stl(new object[] { stmt.variable }, stmt.lineNo));
            Add(Instruction.Ldl(new object[] { stmt.variable }, stmt.lineNo));
            this.Add(Instruction.Ldl(new object[] { guid }, stmt.lineNo));

            if (step > 0)
            {
                Add(Instruction.Ble(jmpstart, stmt.lineNo));
            }
            else if (step < 0)
            {
                Add(Instruction.Bge(jmpstart, stmt.lineNo));
            }
            else
            {
                Add(Instruction.Throw(jmpstart, stmt.lineNo));
            }
            Add(Instruction.Leave(-1));
            int jmpend = CurrentAddr;

            // Continue placeholders resolve to stepAddr, where the variable is stepped.
            setPendingAddress(jmpstart, jmpend, stepAddr);

            return true;
        }

        /// <summary>
        /// Gets an enumerator in one of three ways, keeps it in a GUID-named local, and loops over
        /// it. A function call's result is used as the enumerator directly. A range literal is
        /// turned into one by ENUM_RANGE. Anything else is a named collection whose GetEnumerator
        /// is invoked.
        /// </summary>
        private bool ForEachStmt(Statement stmt)
        {
            Factor fv = (Factor)stmt.exprs[0].terms[0].factors[0];
            string variable = fv.name.ToString();

            Expr array = stmt.exprs[1];
            Factor f = (Factor)stmt.exprs[1].terms[0].factors[0];
            var x = f.value;

            Add(Instruction.Enter(stmt.lineNo));

            Factor fv_array = null;

            // When the collection factor wraps another factor, that inner factor is the range or
            // collection name used below.
            if (f.value is Factor)
            {
                fv_array = (Factor)f.value;
            }

            string arrayName;
            string enumerator;

            if (f.ftype == Factor.FactorType.FUNC)
            {
                List<object> __rpn = array.toRPN();
                foreach (object obj in __rpn)
                {
                    Instruction inst = toILInst(obj);
                    if (inst != null)
                    {
                        Add(inst);
                    }
                }
                // The called function's result is stored as the enumerator itself, with no
                // GetEnumerator call.
                enumerator = Guid.NewGuid().ToString();
                Add(Instruction.Stl(new object[] { enumerator }, stmt.lineNo));
            }
            else if (fv_array != null && fv_array.ftype == Factor.FactorType.RANGE)
            {
                Factor.Range range = (Factor.Range)fv_array.value;
                // A range literal pushes its start and end, and Enum 3 turns them into the
                // enumerator.
                this.Add(new Instruction(Instruction.LDC, new object[] { range.start }, stmt.lineNo));
                this.Add(new Instruction(Instruction.LDC, new object[] { range.end }, stmt.lineNo));
                this.Add(new Instruction(Instruction.ENUM, new object[] { Interpreter.ENUM_RANGE }, stmt.lineNo));
                enumerator = Guid.NewGuid().ToString();
                this.Add(new Instruction(Instruction.STL, new object[] { enumerator }, stmt.lineNo));
            }
            else
            {
                // A dotted collection name is first read as a property by reflection and kept in a
                // GUID-named local. A single name is used directly as the local.
                if (fv_array.name.Count > 1)
                {
                    object[] A = new object[] { fv_array.name.name, null, fv_array.name.outerNames, "", Interpreter.INVOKE_GET_PROP };
                    Add(Instruction.Invoke(A, stmt.lineNo));
                    arrayName = Guid.NewGuid().ToString();
                    Add(Instruction.Stl(new object[] { arrayName }, stmt.lineNo));
                }
                else
                {
                    arrayName = fv_array.name.ToString();
                }

                // GetEnumerator is invoked on that local through the
                // System.Collections.IEnumerable type.
                object[] enumeratorCall = new object[] { "GetEnumerator", null, arrayName, "System.Collections.IEnumerable", Interpreter.INVOKE_METHOD };

                this.Add(Instruction.Invoke(enumeratorCall, stmt.lineNo));

                enumerator = Guid.NewGuid().ToString();
                Add(Instruction.Stl(new object[] { enumerator }, stmt.lineNo));
            }

            // Each pass loads the enumerator, steps it with Enum 1, and stores the result in the
            // loop variable. The loop ends when that value equals null.
            this.Add(new Instruction(Instruction.LDL, new object[] { enumerator }, stmt.lineNo));

            // jmpstart is the enumerator load, so the back branch and Continue reload the
            // enumerator before stepping it.
            int jmpstart = this.CurrentAddr;

            this.Add(new Instruction(Instruction.ENUM, new object[] { Interpreter.ENUM_NEXT }, stmt.lineNo));

            this.Add(new Instruction(Instruction.STL, new object[] { variable }, stmt.lineNo));
            this.Add(new Instruction(Instruction.LDL, new object[] { variable }, stmt.lineNo));

            // Because the end test compares the item with null, a null element in the collection
            // also ends the loop.
            this.Add(new Instruction(Instruction.LDC, new object[] { null }, stmt.lineNo));

            this.Add(new Instruction(Instruction.BEQ, new object[] { -1 }, stmt.lineNo));

            // The Beq is patched to the Leave after the body.
            int jmppoint = CurrentAddr;

            // The placeholder scan starts at the body, past the Beq.
            int cntBlockCode = this.Count;

            foreach (Statement s in stmt.blocks[0])
            {
                if (!applyStmt(s))
                {
                    return false;
                }
            }

            // Returns to the enumerator load for the next item.
            this.Add(Instruction.Br(jmpstart, stmt.lineNo)); //move to next item

            this.Add(Instruction.Leave(-1));

            int jmpend = CurrentAddr;

            this[jmppoint].operand[0] = jmpend;

            // Continue placeholders resolve to jmpstart, where the next item is fetched.
            setPendingAddress(cntBlockCode, jmpend, jmpstart);


            return true;
        }

        /// <summary>
        /// Compiles Do ... Loop While. The body runs first, then the test branches back to the body
        /// while the condition holds. Exit lands on the Leave, and Continue lands on the test.
        /// </summary>
        private bool DoWhileStmt(Statement stmt)
        {
            Instruction inst;

            Add(Instruction.Enter(stmt.lineNo));

            int jmpstart = Count;

            Block block = stmt.blocks[0];

            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }

            int testAddr = Count;
            Expr expr = stmt.exprs[0];
            Factor f = (Factor)expr.terms[0].factors[0];

            // A literal True loops back unconditionally. A literal False emits no test, so the
            // body runs once.
            if (f.value is bool && ((bool)f.value) == true)
            {
                this.Add(Instruction.Br(jmpstart, stmt.lineNo));
            }
            else if (!(f.value is bool) || ((bool)f.value))
            {
                List<object> lr = expr.toRPN();
                foreach (object obj in lr)
                {
                    // The comparison is not reversed: its branch is taken while the condition
                    // holds, and its target is set to jmpstart below.
                    inst = toILInst(obj, "", conditionIsValue(expr));
                    if (inst != null)
                    {
                        inst.lineNo = stmt.lineNo;
                        this.Add(inst);
                    }
                }

                inst = base[CurrentAddr];

                if (inst.code != Instruction.BEQ && inst.code != Instruction.BNE && inst.code != Instruction.BGT &&
                    inst.code != Instruction.BGE && inst.code != Instruction.BLT && inst.code != Instruction.BLE)
                {
                    // A value condition gets an added Bne or Beq, chosen by negation, whose target
                    // is then set to jmpstart.
                    if (expr.not)
                    {
                        this.Add(Instruction.Bne(-1, -1));
                    }
                    else
                    {
                        this.Add(Instruction.Beq(-1, -1));
                    }
                }
                this[CurrentAddr].operand[0] = jmpstart;
            }

            Add(Instruction.Leave(stmt.lineNo));

            int jmpend = CurrentAddr;

            setPendingAddress(jmpstart, jmpend, testAddr);


            return true;
        }

        /// <summary>
        /// Compiles Do ... Loop Until. It works like DoWhileStmt, but the test is reversed, so the
        /// branch back is taken while the condition is false. For example, Loop Until i &gt; 5
        /// emits a Ble back to the body, so the loop repeats while i is at most 5.
        /// </summary>
        private bool DoUntilStmt(Statement stmt)
        {
            Instruction inst;

            this.Add(Instruction.Enter(stmt.lineNo));

            int jmpstart = Count;

            Block block = stmt.blocks[0];

            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }

            int testAddr = Count;
            Expr expr = stmt.exprs[0];
            Factor f = (Factor)expr.terms[0].factors[0];

            if (f.value is bool && ((bool)f.value) == true)
            {
                this.Add(Instruction.Br(jmpstart, stmt.lineNo));
            }
            else if (!(f.value is bool) || ((bool)f.value) == true)
            {
                List<object> lr = expr.toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj, "", conditionIsValue(expr));
                    if (inst != null)
                    {
                        inst.lineNo = stmt.lineNo;
                        inst.code = revCmp(inst.code);
                        this.Add(inst);
                    }
                }

                inst = base[CurrentAddr];
                if (inst.code != Instruction.BEQ && inst.code != Instruction.BNE && inst.code != Instruction.BGT &&
                    inst.code != Instruction.BGE && inst.code != Instruction.BLT && inst.code != Instruction.BLE)
                {
                    // A value condition branches back with Bfa, or with Btr when negated.
                    if (expr.not)
                    {
                        this.Add(Instruction.Btr(-1, -1));
                    }
                    else
                    {
                        this.Add(Instruction.Bfa(-1, -1));
                    }
                }
                this[CurrentAddr].operand[0] = jmpstart;
            }

            Add(Instruction.Leave(stmt.lineNo));

            int jmpend = CurrentAddr;

            setPendingAddress(jmpstart, jmpend, testAddr);


            return true;
        }
        /// <summary>
        ///   Select-Case-Default Structure
        /// </summary>
        private bool SelectStmt(Statement stmt)
        {
            // Layout of the Select: exprs[0] is the selector, exprs[1..] are the case values,
            // blocks[i - 1] are the case bodies, and one extra block is the default. For each
            // case, the case value and then the selector are pushed and compared, so the selector
            // code is emitted again for every case. Case bodies have no Enter or Leave.
            Instruction inst;
            int tmpAddr;
            // Holds one end branch per case, all patched to the closing Nop.
            int[] endAddress = new int[stmt.exprs.Count - 1];

            for (int i = 1; i < stmt.exprs.Count; i++)
            {
                List<object> lr = stmt.exprs[i].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    if (inst != null)
                    {
                        inst.lineNo = stmt.lineNo;
                        inst.code = revCmp(inst.code);
                        Add(inst);
                    }
                }

                lr = stmt.exprs[0].toRPN();

                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    if (inst != null)
                    {
                        inst.lineNo = stmt.lineNo;
                        inst.code = revCmp(inst.code);
                        Add(inst);
                    }
                }

                // When the case value and the selector differ, this branch skips the
                // case body and the Br after it.
                Add(new Instruction(Instruction.BNE, new object[] { -1 }, stmt.lineNo));
                tmpAddr = CurrentAddr;
                Block block = stmt.blocks[i - 1];
                foreach (Statement s in block)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
                // Each case body ends with a Br to the end. It is patched at the end of this
                // method, before any enclosing loop scans for -1 placeholders.
                Add(new Instruction(Instruction.BR, new object[] { -1 }, stmt.lineNo));
                endAddress[i - 1] = CurrentAddr;
                // The Bne lands just after that Br, on the next case test or on the default body.
                // For example, with two cases and a default, the first Bne goes to the second
                // test, the second Bne goes to the default, and both Brs go to the Nop.
                this[tmpAddr].operand[0] = CurrentAddr + 1;
            }
            // A default exists when there are as many blocks as expressions, because the selector
            // has no block of its own.
            if (stmt.blocks.Count == stmt.exprs.Count)
            {
                // default part
                Block block = stmt.blocks[stmt.blocks.Count - 1];
                foreach (Statement s in block)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
            }
            Add(Instruction.Nop(stmt.lineNo));
            for (int i = 1; i < stmt.exprs.Count; i++)
            {
                this[endAddress[i - 1]].operand[0] = CurrentAddr;
            }
            return true;
        }

        /// <summary>
        /// Compiles Goto, with an optional condition in exprs[1]. A Leave carrying the statement's
        /// level comes before a Br 0. setLabelLocations later aims the Br at the label and turns
        /// the Leave's operand into the number of levels to unwind. A condition is reversed, so
        /// when it is false it jumps past both instructions.
        /// </summary>
        private bool GotoStmt(Statement stmt)
        {
            // if
            Instruction inst;

            if (stmt.exprs.Count > 1)
            {
                List<object> lr = stmt.exprs[1].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    inst.code = revCmp(inst.code);
                    Add(inst);
                }
            }
            int enterpoint = CurrentAddr;
            Add(new Instruction(Instruction.LEAVE, new object[] { stmt.level }, stmt.lineNo));
            // The label number is the literal value of exprs[0]. A Goto to a label that is never
            // defined keeps operand 0, because the unresolved-label report looks only at defined
            // labels.
            int n = (int)getExprValue(stmt.exprs[0]);
            Add(Instruction.Br(0, stmt.lineNo));

            if (jmpAddr.ContainsKey(n.ToString()))
            {
                var lr = jmpAddr[n.ToString()];
                lr.Add(CurrentAddr);
            }
            else
            {
                var lr = new List<int>();
                lr.Add(CurrentAddr);
                jmpAddr.Add(n.ToString(), lr);
            }

            // enterpoint is the condition's branch, which now skips the Leave and the Br.
            if (stmt.exprs.Count > 1)
            {
                inst = base[enterpoint];
                inst.operand[0] = CurrentAddr + 1;
            }
            return true;
        }

        /// <summary>
        /// Compiles Gosub like Goto, but with no Leave, calling through a Brs holding [label
        /// address, return address].
        /// </summary>
        private bool GosubStmt(Statement stmt)
        {
            Instruction inst;
            int enterpoint;
            int n;
            // if
            if (stmt.exprs.Count > 1)
            {
                List<object> lr = stmt.exprs[1].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    inst.code = revCmp(inst.code);
                    Add(inst);
                }
            }
            enterpoint = CurrentAddr;

            n = (int)getExprValue(stmt.exprs[0]);
            // At this point Count is the address the Brs will get, so Count + 1 is the instruction
            // after it. setLabelLocations fills in the 0 target through jmpAddr.
            Add(Instruction.Brs(new object[] { 0, Count + 1 }, stmt.lineNo));

            if (jmpAddr.ContainsKey(n.ToString()))
            {
                var lr = jmpAddr[n.ToString()];
                lr.Add(CurrentAddr);
            }
            else
            {
                var lr = new List<int>();
                lr.Add(CurrentAddr);
                jmpAddr.Add(n.ToString(), lr);
            }

            if (stmt.exprs.Count > 1)
            {
                inst = base[enterpoint];
                inst.operand[0] = CurrentAddr + 1;
            }
            return true;
        }

        /// <summary>
        /// Compiles Exit, with an optional condition in exprs[0]. The Br -2 is resolved by the
        /// innermost enclosing loop's setPendingAddress to that loop's Leave.
        /// </summary>
        private bool ExitStmt(Statement stmt)
        {
            Instruction inst;
            int enterpoint;

            // if
            if (stmt.exprs.Count > 0)
            {
                List<object> lr = stmt.exprs[0].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    inst.code = revCmp(inst.code);
                    Add(inst);
                }
            }
            enterpoint = CurrentAddr;
            // Emits a Leave for each block between the Exit and its loop before the jump. For
            // example, an Exit at level 3 in a loop at level 0 emits two Leaves.
            for (int i = loopLevel + 1; i < stmt.level; i++)
            {
                Add(Instruction.Leave(stmt.lineNo));
            }
            Add(Instruction.Br(-2, stmt.lineNo));

            // A false condition jumps past the Leaves and the Br.
            if (stmt.exprs.Count > 0)
            {
                inst = base[enterpoint];
                inst.operand[0] = CurrentAddr + 1;
            }
            return true;
        }

        /// <summary>
        /// Compiles Continue. The Br -1 is resolved by the innermost loop to its continue address:
        /// the test, the step, or the enumerator load.
        /// </summary>
        private bool ContinueStmt(Statement stmt)
        {
            Instruction inst;
            int enterpoint;

            // if
            if (stmt.exprs.Count > 0)
            {
                List<object> lr = stmt.exprs[0].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    inst.code = revCmp(inst.code);
                    Add(inst);
                }
            }
            enterpoint = CurrentAddr;
            // As in ExitStmt, one Leave per block between the statement and its loop.
            for (int i = loopLevel + 1; i < stmt.level; i++)
            {
                Add(Instruction.Leave(stmt.lineNo));
            }
            Add(Instruction.Br(-1, stmt.lineNo));

            if (stmt.exprs.Count > 0)
            {
                inst = base[enterpoint];
                inst.operand[0] = CurrentAddr + 1;
            }
            return true;
        }

        /// <summary>
        /// Compiles Raise. With two expressions, the first is a reversed condition that skips the
        /// Throw when it is false. The last expression always supplies the raised value.
        /// </summary>
        private bool RaiseStmt(Statement stmt)
        {
            Instruction inst;
            int enterpoint;

            // if
            if (stmt.exprs.Count > 1)
            {
                List<object> lr = stmt.exprs[0].toRPN();
                foreach (object obj in lr)
                {
                    inst = toILInst(obj);
                    inst.code = revCmp(inst.code);
                    Add(inst);
                }
            }
            enterpoint = CurrentAddr;
            {
                object[] seq = new object[] { 1, -1 };
                // An int or string value is thrown as it is; any other value is wrapped in a
                // LocalException with the line number. The second operand, -1, is the handler
                // address that an enclosing TryStmt fills with its catch start.
                var res = getExprValue(stmt.exprs[stmt.exprs.Count - 1]);
                if (res is int)
                {
                    seq[0] = (int)res;
                }
                else if (res is string)
                {
                    seq[0] = (string)res;
                }
                else
                {
                    seq[0] = new Interpreter.LocalException(res, stmt.lineNo);
                }
                Add(new Instruction(Instruction.THROW, seq, stmt.lineNo));
            }

            if (stmt.exprs.Count > 1)
            {
                inst = base[enterpoint];
                inst.operand[0] = CurrentAddr + 1;
            }
            return true;
        }

        /// <summary>
        /// Compiles Dim, Const and Shared. A plain Dim in a module or class adds an instance field
        /// to the class global. Everything else defines a symbol, global or local, and records a
        /// RefSymbol.
        /// </summary>
        private bool DimStmt(Statement stmt, bool Const = false, bool Shared = false,bool Private = false)
        {
            //if class
            if ((stmt.parent == Statement.StmtType.MODULE ||
                 stmt.parent == Statement.StmtType.CLASS) && Const == false && Shared == false)
            {
                // The field's initial value is the literal from the first expression, or null when
                // there is none.
                object value = null;
                if (stmt.exprs.Count > 0)
                {
                    value = getExprValue(stmt.exprs[0]);
                }
                string name = stmt.name;

                // Fields are always stored under an "@" name, which matches the key applyClass
                // uses.
                if (name[0] != '@')
                {
                    name = "@" + name;
                }

                // Loads the class global, adds the field template with Setobj, and stores the
                // class back.
                Add(Instruction.Lds(new object[] { stmt.parentName }, stmt.lineNo));
                Add(Instruction.Setobj(new Object[] { name, new ClassItem(ClassItemType.GET_FIELD) { Value = value, Name = name } }, stmt.lineNo));
                Add(Instruction.Sts(new object[] { stmt.parentName }, stmt.lineNo));
            }
            else
            {
                var sdef = new SymbolDef();
                // Members of a module or class get the qualified name Parent.Name.
                string name = (stmt.parent == Statement.StmtType.MODULE ||
                               stmt.parent == Statement.StmtType.CLASS ? stmt.parentName + "." + stmt.name : stmt.name);

                // The third operand is 1 for a constant and 0 otherwise.
                object[] obj = new object[] { name, sdef, Const == true ? 1 : 0 };
                sdef.readOnly = Const;
                // A parameter list marks an array whose value is the literal in its first
                // parameter. For example, Dim a(10) gives an ARRAY definition with value 10.
                if (stmt.plist.Count > 0)
                {
                    Expr te = (Expr)stmt.plist["0"];
                    Factor tf = (Factor)te.terms[0].factors[0];

                    sdef.value = tf.value;
                    sdef.type = SymbolTable.ARRAY;
                }
                else
                {
                    if (stmt.exprs.Count > 0)
                    {
                        sdef.value = getExprValue(stmt.exprs[0]);
                    }
                    else
                    {
                        sdef.value = null;
                    }
                }

                // Top-level names, module and class members, and Shared names are global. All
                // others are local to their block.
                if (stmt.level == 0 || stmt.parent == Statement.StmtType.MODULE || stmt.parent == Statement.StmtType.CLASS || Shared == true)
                {
                    Add(Instruction.Gsym(obj, stmt.lineNo));
                }
                else
                {
                    Add(Instruction.Lsym(obj, stmt.lineNo));
                }

                RefSymbol rsym;
                // Members get level 0, so scope pruning never removes them. Other names keep their
                // statement level.
                int level = (stmt.parentName == "" ? stmt.level : 0);
                if (sdef.type == SymbolTable.ARRAY)
                {
                    rsym = new RefSymbol(name, RefSymbolType.ARRAY, level, null, CurrentAddr, Const, Shared,Private);
                }
                else
                {
                    rsym = new RefSymbol(name, RefSymbolType.VAR, level, null, CurrentAddr, Const, Shared,Private);
                }
                symbolList.Add(rsym);
            }
            return true;
        }

        /// <summary>
        /// Compiles Imports into a read-only NAMESPACE global. Its name is the alias, or empty when
        /// there is none, and its value is the imported name. The imported name is also kept for
        /// FindImportName.
        /// </summary>
        private bool ImportsStmt(Statement stmt)
        {
            string importName = "";
            if ( stmt.name != null  )
            {
                importName = stmt.name.ToString();
                importDefs.Add(importName);
            }
            object[] obj = new object[2];
            SymbolDef sdef = new SymbolDef();
            sdef.type = SymbolTable.NAMESPACE;
            sdef.readOnly = true;
            Factor f = (Factor)stmt.exprs[0].terms[0].factors[0];
            sdef.value = f.name.ToString();
            obj[0] = importName;
            obj[1] = sdef;
            Add(Instruction.Gsym(obj, stmt.lineNo));
            importNames.Add((string)sdef.value);
            return true;
        }

        /// <summary>
        /// Compiles a module's body in order, then records the module's symbols. For each method or
        /// constant, an entry is added under the module's own name, with the address of the last
        /// instruction emitted for that member. A MODULE entry pointing at the first body
        /// instruction follows.
        /// </summary>
        private bool ModuleStmt(Statement stmt)
        {
            // enterpoint is the address the first body instruction will get.
            int enterpoint = CurrentAddr + 1;
            RefSymbol rsym;

            Block block = stmt.blocks[0];

            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
                if (s.stmtType == Statement.StmtType.METHOD_F)
                {
                    rsym = new RefSymbol(stmt.name, RefSymbolType.METHOD_F, s.level, null, CurrentAddr, true, true,false);
                    symbolList.Add(rsym);
                }
                else
                if (s.stmtType == Statement.StmtType.METHOD_S)
                {
                    rsym = new RefSymbol(stmt.name, RefSymbolType.METHOD_S, s.level, null, CurrentAddr, true, true,false);
                    symbolList.Add(rsym);
                }
                else
                if (s.stmtType == Statement.StmtType.CONST)
                {
                    rsym = new RefSymbol(stmt.name, RefSymbolType.VAR, s.level, null, CurrentAddr, true, true,false);
                    symbolList.Add(rsym);
                }
            }

            rsym = new RefSymbol(stmt.name, RefSymbolType.MODULE, stmt.level, null, enterpoint, true, stmt.sHared,stmt.pRivate);
            symbolList.Add(rsym);

            return true;
        }

        /// <summary>
        /// Compiles a class. It defines a CLASS global whose info is a ClassClass naming the class
        /// and its base, then compiles the body with the class name so that each member registers
        /// on the ClassClass.
        /// </summary>
        private bool ClassStmt(Statement stmt)
        {
            SymbolDef def = new SymbolDef();
            def.type = SymbolTable.CLASS;
            string bc = (stmt.baseClassName == null ? "" : stmt.baseClassName.ToString());
            // make ClassClass
            def.info = new ClassClass(stmt.name, bc);

            Add(Instruction.Gsym(new object[] { stmt.name, def }, stmt.lineNo));

            if (stmt.baseClassName != null)
            {
                SymbolDef baseDef = new SymbolDef();
                baseDef.type = SymbolTable.CLASS;
                baseDef.readOnly = true;
                baseDef.value = new ClassClass(stmt.baseClassName.ToString(), "");
                // The base class is defined separately, under "_base_" plus its name, as a
                // read-only ClassClass that has no base of its own.
                Add(Instruction.Gsym(new object[] { "_base_" + stmt.baseClassName.ToString(), baseDef }, stmt.lineNo));
            }

            int enterpoint = CurrentAddr + 1;
            RefSymbol rsym;

            Block block = stmt.blocks[0];

            foreach (Statement s in block)
            {
                if (def.info is ClassClass)
                {
                    // applyClass runs before the member is compiled. CurrentAddr + 2 is the
                    // member's Enter, because SubStmt's skip Br lands at CurrentAddr + 1 and the
                    // Enter comes right after it.
                    applyClass((ClassClass)def.info, s, CurrentAddr + 2);
                }
                // The class name goes to applyStmt, which passes it to LetStmt and uses it to keep
                // END from emitting code inside a class.
                if (!applyStmt(s, stmt.name))
                {
                    return false;
                }
            }

            Add(Instruction.Nop(stmt.lineNo));

            // The CLASS entry points at the first instruction of the body.
            rsym = new RefSymbol(stmt.name, RefSymbolType.CLASS, stmt.level, null, enterpoint, true, stmt.sHared,stmt.pRivate);
            symbolList.Add(rsym);

            return true;
        }

        /// <summary>
        /// Compiles Try, Catch and Finally. The layout is: Enter, SYSCALL_TRY naming the catch
        /// start, the body, Leave, a Br to the finally part, the catch block, a relay area for
        /// branches leaving the try body, then the finally block or a Nop.
        /// </summary>
        private bool TryStmt(Statement stmt)
        {
            Block block = stmt.blocks[0];

            Add(Instruction.Enter(stmt.lineNo));
            int enterpoint = Count;
            // Registers the catch at run time, for errors raised in routines called from the body.
            Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_TRY, -1 }, stmt.lineNo));
            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }
            Add(Instruction.Leave(stmt.lineNo));
            int exitpointstart = CurrentAddr;

            // When the body completes normally, this jumps to the finally block, or to the closing
            // Nop.
            Add(Instruction.Br(-1, stmt.lineNo));
            int exitpointend = CurrentAddr;

            // catch 
            Block catchblock = stmt.blocks[1];
            // The second block is a catch only if its info is "CATCH". If it is "FINALLY" instead,
            // there is no catch, and the try syscall keeps -1.
            if ((string)catchblock.info == "CATCH")
            {
                Add(Instruction.Enter(stmt.lineNo));
                // The catch start is its Enter, and the Stl right after it stores the raised value
                // in $e.
                int catchcodestart = CurrentAddr;
                Add(new Instruction(Instruction.STL, new object[] { "$e" }, stmt.lineNo));
                foreach (Statement s in catchblock)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
                Add(Instruction.Leave(stmt.lineNo));
                base[enterpoint].operand[1] = catchcodestart;
                // Every Throw raised in the try range and not caught by an inner Try gets the
                // catch start as its handler.
                for (int i = enterpoint; i <= exitpointstart; i++)
                {
                    // Throws with a one-operand form, such as those emitted by END and Assert, are
                    // not retargeted.
                    if (base[i].code == Instruction.THROW && base[i].operand.Length > 1 && (int)base[i].operand[1] < 0)
                    {
                        base[i].operand[1] = catchcodestart;
                    }
                }
            }
            // Negative branch placeholders in the try body are re-emitted as copies after the
            // catch code, and the originals are pointed at the copies. The placeholder values
            // survive for the enclosing loop to resolve. A catch that completes normally skips them.
            int skip = Count;
            // The skip branch is patched past the relay copies. Br -10 Returns inside the try body
            // are copied too, and SubStmt resolves those copies because they lie within its body
            // range.
            Add(Instruction.Br(0, stmt.lineNo));
            for (int i = enterpoint; i < exitpointstart; i++)
            {
                if (base[i].code == Instruction.BR && base[i].operand[0] is int && (int)base[i].operand[0] < 0 &&
                    i != exitpointend)
                {
                    this.Add(Instruction.Br((int)base[i].operand[0], -1));
                    base[i].operand[0] = CurrentAddr;
                }
            }
            base[skip].operand[0] = CurrentAddr + 1;

            // The finally block is the second block when that block carries "FINALLY", and the
            // third block otherwise. After a catch completes, control passes through the skip
            // branch and reaches it as well.
            Block finblock = null;
            if ((string)catchblock.info == "FINALLY")
            {
                finblock = catchblock;
            }
            else
            {
                if (stmt.blocks.Count > 2)
                {
                    finblock = stmt.blocks[2];
                }
            }

            if (finblock != null)
            {
                this.Add(Instruction.Enter(stmt.lineNo));
                // The body's exit Br now lands on the finally block's Enter.
                base[exitpointend].operand[0] = CurrentAddr;
                foreach (Statement s in finblock)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }
                this.Add(Instruction.Leave(stmt.lineNo));
            }
            else
            {
                this.Add(Instruction.Nop(stmt.lineNo));
                base[exitpointend].operand[0] = CurrentAddr;
            }
            return true;
        }

        /// <summary>
        /// Compiles Using. The resource expression is stored in the named variable, the body runs,
        /// and Close is invoked on the variable, through the type named by the expression's
        /// qualifier, before the Leave.
        /// </summary>
        private bool UsingStmt(Statement stmt)
        {
            Add(Instruction.Enter(stmt.lineNo));
            Expr expr = stmt.exprs[0];
            Factor f = (Factor)expr.terms[0].factors[0];
            List<object> lr = expr.toRPN();
            foreach (object obj in lr)
            {
                var inst = toILInst(obj);
                if (inst != null)
                {
                    this.Add(inst);
                }
            }

            int i, j;
            object[] A;
            {
                // stmt.variable holds an array whose first item is the variable name.
                object[] xvar = (object[])stmt.variable;
                string name = xvar[0].ToString();
                Add(new Instruction(Instruction.STL, new object[] { name }, stmt.lineNo));

                Block block = stmt.blocks[0];

                int cntBlockCode = Count;

                foreach (Statement s in block)
                {
                    if (!this.applyStmt(s))
                    {
                        return false;
                    }
                }

                // fix codes; the body's normal completion skips the copies to the Close.
                int skip = Count;
                Add(Instruction.Br(0, stmt.lineNo));
                // i is fixed at the skip Br, so code appended during the scan is not scanned
                // again. Negative Br placeholders get relay copies, as in TryStmt, and each Throw
                // in the body is moved to the relay area and replaced by a Br to it.
                for (i = CurrentAddr, j = cntBlockCode; j < i; j++)
                {
                    if (this[j].code == Instruction.BR && this[j].operand[0] is int && (int)this[j].operand[0] < 0)
                    {
                        this.Add(Instruction.Br((int)this[j].operand[0], -1));
                        this[j].operand[0] = CurrentAddr;
                    }
                    else
                    if (this[j].code == Instruction.THROW)
                    {
                        this.Add(this[j]);
                        this[j] = Instruction.Br(CurrentAddr, -1);
                    }
                }
                this[skip].operand[0] = CurrentAddr + 1;

                // The Invoke calls Close with no parameters on the variable, and a Cls 1 follows.
                A = new object[5];
                A[0] = "Close";
                A[1] = null;
                A[2] = name;
                A[3] = f.name.outerNames;
                A[4] = Interpreter.INVOKE_METHOD;
                this.Add(new Instruction(Instruction.INVOKE, A, stmt.lineNo));
                this.Add(new Instruction(Instruction.CLS, new Object[] { 1 }, stmt.lineNo));
                this.Add(Instruction.Leave(stmt.lineNo));

                return true;
            }
        }

        /// <summary>
        /// Defines each enum member as a read-only SCALAR named Enum.Member, global at level 0 and
        /// local otherwise, holding the member's entry from plist. The ENUM RefSymbol lets toILInst
        /// retype factors with a matching name.
        /// </summary>
        private bool EnumStmt(Statement stmt)
        {
            string prefix = stmt.name + ".";
            foreach (string M in stmt.plist.Keys)
            {
                byte bc = (stmt.level > 0) ? (byte)Instruction.LSYM : (byte)Instruction.GSYM;
                string name = prefix + M;
                var def = new SymbolDef();
                def.value = stmt.plist[M];
                def.type = SymbolTable.SCALAR;
                def.readOnly = true;
                Add(new Instruction(bc, new object[] { name, def }, stmt.level));
                RefSymbol rsym = new RefSymbol(prefix + M, RefSymbolType.ENUM, stmt.level, typeof(int), CurrentAddr, true, stmt.sHared,stmt.pRivate);
                symbolList.Add(rsym);
            }
            return true;
        }

        /// <summary>
        /// Compiles a shell block from its text. A first line "#!runner arg" names an embedded
        /// language and one optional argument. Multi-line text without a runner is written to a
        /// .bat file and run, and single-line text is run as a command.
        /// </summary>
        private bool ShellStmt(Statement stmt)
        {
            string shellcmd = stmt.name;
            string trunner = "";
            string pmtrs = "";
            string[] content = null;

            if (shellcmd.IndexOf("#!") == 0)
            {
                // For example, "#!SQL ;" gives the runner SQL and the argument ";". Only the first
                // word after the runner is kept.
                content = shellcmd.Split('\n');
                trunner = content[0].Substring(2).Trim();
                if (trunner.IndexOf(' ') > 0)
                {
                    var p0 = trunner.Split(' ');
                    trunner = p0[0];
                    pmtrs = p0[1];
                }
            }

            if (shellcmd.IndexOf("\n") > 0)
            {
                if (trunner == "")
                {
                    // The file is written at compile time to the current directory, named
                    // nbasic_temp_ followed by the counter.
                    var tFilename = "nbasic_temp_" + tmpnum.ToString() + ".bat";
                    tmpnum++;
                    File.WriteAllText(tFilename, shellcmd);
                    Add(Instruction.Shell(new object[] { tFilename }, stmt.lineNo));
                }
                else
                {
                    // IL and asm insert instructions directly, while SQL, VBS and perl emit code
                    // that runs the script. ruby, python, node.js and unknown runners emit
                    // nothing.
                    switch (trunner)
                    {
                        case "IL":
                        case "asm":
                            insertIL(content);
                            break;
                        case "SQL":
                            insertSQL(content, pmtrs,stmt.level==0);
                            break;
                        case "VBS":
                            insertVBS(shellcmd,stmt.level == 0);
                            break;
                        case "perl":
                            insertPerl(shellcmd, stmt.level == 0);
                            break;
                        case "ruby":
                            break;
                        case "python":
                            break;
                        case "node.js":
                            break;
                    }
                }
            }
            else
            {
                // A single line, even one starting with "#!", is passed to Shell as it stands.
                Add(Instruction.Shell(new object[] { shellcmd }, stmt.lineNo));
            }
            return true;
        }

        /// <summary>
        /// Compiles a named or anonymous block between an Enter and a Leave. A name missing from
        /// BeginNames makes a Br jump over the block. Otherwise, a name starting with "@" runs the
        /// block through SYSCALL_PARALLEL and then jumps over it. A skipped block is still
        /// compiled, so its labels and symbols exist.
        /// </summary>
        private bool BeginStmt(Statement stmt)
        {
            int jmpAddr2 = -1;

            if (stmt.name != "" && BeginNames != null && BeginNames.Length > 0)
            {
                // Names are compared exactly, case included.
                IEnumerable<string> q = from name in BeginNames where name.Equals(stmt.name) select name;
                if (q.Count() == 0)
                {
                    Add(Instruction.Br(-1, stmt.lineNo));
                    jmpAddr2 = CurrentAddr;
                }
            }

            if (stmt.name.Length > 0 && stmt.name[0] == '@' && jmpAddr2 < 0)
            {
                // Count + 2 is the address of the block's Enter: the syscall lands at Count and
                // the skipping Br at Count + 1. The block is run in parallel up to its Leave and then
                // jumped over.
                Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_PARALLEL, (byte)Instruction.LEAVE, Count + 2 }, stmt.lineNo));
                Add(Instruction.Br(-1, stmt.lineNo));
                jmpAddr2 = CurrentAddr;
            }

            Add(Instruction.Enter(stmt.lineNo));

            Block block = stmt.blocks[0];
            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }

            Add(Instruction.Leave(stmt.lineNo));

            // Both kinds of jump land on the Nop after the Leave.
            if (jmpAddr2 >= 0)
            {
                Add(Instruction.Nop(stmt.lineNo));
                if (jmpAddr2 >= 0)
                {
                    this[jmpAddr2].operand[0] = CurrentAddr;
                }
            }

            return true;
        }

        private bool SynchronizedStmt(Statement stmt)
        {
            bool ret = true;

            // Brackets the body with SYSCALL_LOCK and SYSCALL_UNLOCK. Each syscall's second
            // operand is computed before its Add, so it is the address of the instruction right
            // after the syscall. No Enter or Leave is emitted here.
            Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_LOCK, CurrentAddr + 2 }, stmt.lineNo));

            Block block = stmt.blocks[0];
            foreach (Statement s in block)
            {
                if (!this.applyStmt(s))
                {
                    return false;
                }
            }

            Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_UNLOCK, CurrentAddr + 2 }, stmt.lineNo));

            return ret;
        }

        /// <summary>
        /// Returns the instruction for one RPN item. It returns null when it has already emitted
        /// the code itself, and callers add only non-null results. With LetStmt set, comparisons
        /// yield a value (Cmp plus a kind 0 to 5) and not a branch.
        /// </summary>
        protected Instruction toILInst(object x, string objName = "", bool LetStmt = false)
        {
            List<object> lr;
            Instruction inst = null;
            // An empty objName falls back to the receiver of the routine being compiled.
            objName = objName == "" ? this.objName : objName;

            if (x is Factor)
            {
                Factor f = (Factor)x;

                // A SCALAR whose name is an enum member is retyped ENUM. This changes the Factor
                // itself, so later passes over the same expression see ENUM too.
                if (f.ftype == Factor.FactorType.SCALAR)
                {
                    string name = f.name.ToString();
                    foreach (RefSymbol r in symbolList)
                    {
                        if (r.name == name && r.symType == RefSymbolType.ENUM)
                        {
                            f.ftype = Factor.FactorType.ENUM;
                            break;
                        }
                    }
                }

                // Literals, kind 0, load as constants.
                if ((int)f.ftype == 0) // Scalar
                {
                    inst = new Instruction(1, f.lineNo);
                    inst.code = Instruction.LDC;
                    if (f.value is bool)
                    {
                        inst.operand[0] = (((bool)f.value) == true);
                    }
                    else
                    {
                        inst.operand[0] = f.value;
                    }
                }
                else
                if (f.ftype == Factor.FactorType.SCALAR) // scalar
                {
                    // Single-part names. A field name inside a method is read from the receiver
                    // and null is returned. A global loads under its name as written, and a local
                    // loads under its memberName form.
                    if (f.name.Count == 1)
                    {
                        inst = new Instruction(1, f.lineNo);

                        string sym = memberName(f.name.ToString());
                        int rsym = RefSymbol.findName(symbolList, sym);

                        // Inside a method, a field name (@x, Self.x) is read from the receiving
                        // object held in the objName local.
                        if (objName != "" && sym.IndexOf("@") == 0)
                        {
                            Add(Instruction.Ldl(new object[] { objName }, f.lineNo));
                            Add(Instruction.Getobj(new object[] { sym }, f.lineNo));
                            inst = null;
                        }
                        else if (f.global)
                        {
                            inst.code = Instruction.LDS;
                            inst.operand[0] = f.name.ToString();
                        }
                        else
                        {
                            inst.code = Instruction.LDL;
                            inst.operand[0] = sym;
                        }
                    }
                    else
                    {
                        // Dotted names. One not in the symbol list is read as a property by
                        // reflection. A known one, such as a module member, loads as a global
                        // under its full name.
                        int n = getRefSymbolIndex(f.name.ToString());

                        // A dotted name not in the symbol table is read by reflection (Invoke with
                        // mode 1).
                        if (n < 0)
                        {
                            inst = new Instruction(5, f.lineNo);
                            inst.code = Instruction.INVOKE;
                            inst.operand[0] = f.name.name;
                            inst.operand[1] = f.plist;
                            inst.operand[2] = f.name.outerNames;
                            inst.operand[3] = null;
                            inst.operand[4] = Interpreter.INVOKE_GET_PROP;
                        }
                        else
                        {
                            if (objName == "")
                            {
                                inst = new Instruction(1, f.lineNo);
                                inst.code = Instruction.LDS;
                                inst.operand[0] = f.name.ToString();
                            }
                            else
                            {
                                inst = new Instruction(1, f.lineNo);
                                inst.code = Instruction.LDS;
                                inst.operand[0] = f.name.ToString();
                            }
                        }
                    }
                }
                else
                if (f.ftype == Factor.FactorType.ENUM) // Enum factor
                {
                    inst = new Instruction(1, f.lineNo);
                    if (f.global)
                    {
                        inst.code = Instruction.LDS;
                        inst.operand[0] = f.name.ToString();
                    }
                    else
                    {
                        inst.code = Instruction.LDL;
                        if (f.value != null)
                        {
                            inst.operand[0] = f.value.ToString();
                        }
                        else
                        {
                            inst.operand[0] = f.name.ToString();
                        }
                    }
                }
                else
                if (f.ftype == Factor.FactorType.ARRAY) // Array factor
                {
                    // Array element. An Expr index has its code emitted first, and the returned
                    // load carries the Factor. A constant index is parsed as an int and pushed,
                    // and the Factor load is emitted here, so null is returned. For example, a(2)
                    // emits Ldc 2, then Ldl with a's Factor.
                    inst = new Instruction(1, f.lineNo);

                    if (f.global)
                    {
                        inst.code = Instruction.LDS;
                    }
                    else
                    {
                        inst.code = Instruction.LDL;
                    }

                    if (f.plist["0"] is Expr)
                    {
                        Expr te = (Expr)f.plist["0"];
                        lr = te.toRPN();

                        foreach (object obj in lr)
                        {
                            Instruction I = toILInst(obj, "", LetStmt);
                            if (I != null)
                            {
                                Add(I);
                            }
                        }

                        inst.operand[0] = f;
                    }
                    else
                    {
                        int index = int.Parse(f.plist["0"].ToString());
                        Add(Instruction.Ldc(new object[] { index }, f.lineNo));
                        if (f.global)
                        {
                            Add(Instruction.Lds(new object[] { f }, f.lineNo));
                        }
                        else
                        {
                            Add(Instruction.Ldl(new object[] { f }, f.lineNo));
                        }
                        inst = null;
                    }
                }
                else
                if (f.ftype == Factor.FactorType.LIST) // List factor
                {
                    // A list literal becomes Coll LIST NEW. Each element contributes the value of
                    // its first factor through getExprValue, and no code is emitted for the
                    // elements.
                    inst = new Instruction(1, f.lineNo);
                    object[] A = new object[3];
                    inst.code = Instruction.COLL;
                    A[0] = Interpreter.COLL_LIST;
                    A[1] = Interpreter.COLL_NEW;
                    inst.operand = A;
                    if (f.value != null)
                    {
                        Factor.EList elist = (Factor.EList)f.value;
                        object[] items = new object[elist.Count];
                        for (int i = 0; i < elist.Count; i++)
                        {
                            items[i] = getExprValue(elist[i]);
                        }
                        A[2] = items;
                    }
                }
                else
                if (f.ftype == Factor.FactorType.HASH) // Hash factor
                {
                    // Hash factor. With no parameters and no value it makes a new hash. With a
                    // non-empty ParamList value it makes a new hash seeded from the first factor
                    // of entry "0". With an empty value it makes a new empty Dictionary. Otherwise
                    // it is an element read that loads the key factor and ends with Coll HASH GET.
                    inst = new Instruction(1, f.lineNo);
                    object[] A = new object[3];
                    inst.code = Instruction.COLL;
                    A[0] = Interpreter.COLL_HASH;

                    if (f.plist == null && f.value == null)
                    {
                        A[1] = Interpreter.COLL_NEW;
                    }
                    else if (f.value != null && ((Dictionary<string, object>)f.value).Count > 0)
                    {
                        A[1] = Interpreter.COLL_NEW;
                        Factor.ParamList plist = (Factor.ParamList)f.value;
                        Expr te = (Expr)plist["0"];
                        Factor tf = (Factor)te.terms[0].factors[0];
                        A[2] = tf.value;
                    }
                    else if (f.value != null && ((Dictionary<string, object>)f.value).Count == 0)
                    {
                        A[1] = Interpreter.COLL_NEW;
                        A[2] = new Dictionary<object, object>();
                    }
                    else
                    {
                        Expr te = (Expr)f.plist["0"];
                        Factor tf = (Factor)te.terms[0].factors[0];
                        Add(new Instruction(Instruction.LDL, new object[] { tf }, f.lineNo));
                        A[1] = Interpreter.COLL_GET;
                    }
                    inst.operand = A;
                }
                else
                if (f.ftype == Factor.FactorType.FUNC)
                {
                    // Function call, with the arguments pushed first in every form. System-core
                    // names and Functions call through a Brs holding [-1, return, Factor],
                    // recorded in brsAddr. setSubLocations replaces the -1 when a compiled routine
                    // has that name.
                    object[] A = new object[3];

                    bool ascore = score.Contains(f.name.ToString());
                    RefSymbolType stype = RefSymbolType.ERROR;
                    if (!ascore)
                    {
                        stype = getRefSymbolType(f.name);
                    }
                    if (ascore || stype == RefSymbolType.FUNCTION)
                    {
                        A[0] = -1;
                        if (f.plist.Count > 0)
                        {
                            for (int i = 0; i < f.plist.Count; i++)
                            {
                                this.addExprCode((Expr)f.plist[i.ToString()], "", LetStmt);
                            }
                        }
                        A[2] = f;
                        Add(Instruction.Brs(A, f.lineNo));
                        // Here the return address is set after the Brs is added, so CurrentAddr +
                        // 1 is the instruction that follows it.
                        A[1] = CurrentAddr + 1; // save return address
                        brsAddr.Add(CurrentAddr, f.name.ToString());
                    }
                    else if (ascore || stype == RefSymbolType.METHOD_F)
                    {
                        // Method functions branch straight to their recorded location. A name
                        // whose only "new" is at its start, such as New or NewItem, retypes the
                        // Factor to CONSTRUCTOR.
                        var index = getRefSymbolIndex(f.name.ToString());
                        A[0] = symbolList[index].location;
                        if (f.plist.Count > 0)
                        {
                            for (int i = 0; i < f.plist.Count; i++)
                            {
                                this.addExprCode((Expr)f.plist[i.ToString()], "", LetStmt);
                            }
                        }
                        Add(Instruction.Brs(A, f.lineNo));
                        A[1] = CurrentAddr + 1; // save return address
                        if (f.name.name.ToLower().LastIndexOf("new") == 0)
                        {
                            f.ftype = Factor.FactorType.CONSTRUCTOR;
                        }
                        A[2] = f;
                    }
                    else if (stype == RefSymbolType.ANONYMOUS_F)
                    {
                        // A variable holding an anonymous function is loaded as a local and called
                        // through SYSCALL_CALL_ANONYMOUS.
                        if (f.plist.Count > 0)
                        {
                            for (int i = 0; i < f.plist.Count; i++)
                            {
                                this.addExprCode((Expr)f.plist[i.ToString()]);
                            }
                        }
                        Add(Instruction.Ldl(new object[] { f.name.ToString() }, f.lineNo));
                        Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_CALL_ANONYMOUS }, f.lineNo));
                    }
                    else
                    {
                        // Unknown names are called by reflection, with the same operand layout as
                        // CallStmt. The Self form inside a method strips the "@" and uses the
                        // receiver local. A function named new, in any case, becomes INVOKE_NEW.
                        int index = getRefSymbolIndex(f.name.ToString());
                        if (index < 0)
                        {
                            if (f.plist.Count > 0)
                            {
                                for (int i = 0; i < f.plist.Count; i++)
                                {
                                    this.addExprCode((Expr)f.plist[i.ToString()]);
                                }
                            }
                            object[] seq = new object[5];
                            seq[0] = f.name.name;
                            seq[1] = f.plist;

                            var onames = f.name.outerNames;

                            if (onames.Length > 0 && char.IsLower(onames[0]))
                            {
                                if (onames[0].Equals('N'))
                                {
                                    seq[2] = null;
                                    seq[3] = onames;
                                }
                                else
                                {
                                    seq[2] = onames;
                                    seq[3] = null;
                                }
                            }
                            else
                            {
                                seq[2] = null;
                                seq[3] = onames;
                            }
                            // Self.Method() inside a method calls it on the receiving object.
                            if (objName != "" && f.name.name.IndexOf("@") == 0)
                            {
                                seq[0] = f.name.name.Substring(1);
                                seq[2] = objName;
                            }

                            switch (f.ftype)
                            {
                                case Factor.FactorType.SCALAR:
                                    seq[4] = Interpreter.INVOKE_GET_PROP;
                                    break;
                                case Factor.FactorType.FUNC:
                                    seq[4] = Interpreter.INVOKE_METHOD;
                                    if (f.name.name.ToLower().Equals("new"))
                                    {
                                        seq[4] = Interpreter.INVOKE_NEW;
                                    }
                                    break;
                                default:
                                    seq[4] = Interpreter.INVOKE_METHOD;
                                    break;
                            }
                            Add(new Instruction(Instruction.INVOKE, seq, f.lineNo));
                        }
                        else
                        {
                            // A known name of any other kind is called with a Brs holding
                            // [location, return, Factor] and recorded in brsAddr.
                            if (f.plist.Count == 0)
                            {
                                A[0] = symbolList[index].location;
                                A[1] = CurrentAddr + 2; // save return address
                            }
                            else
                            {
                                A[0] = symbolList[index].location;
                                for (int i = 0; i < f.plist.Count; i++)
                                {
                                    this.addExprCode((Expr)f.plist[i.ToString()]);
                                }
                                // The return address is computed before the Brs is added, so +2
                                // is the instruction after it.
                                A[1] = CurrentAddr + 2; // save return address
                            }
                            A[2] = f;
                            Add(new Instruction(Instruction.BRS, A, f.lineNo));
                            brsAddr.Add(CurrentAddr, f.name.ToString());
                        }
                    }
                }
                else
                if (f.ftype == Factor.FactorType.ANONYMOUS_F || f.ftype == Factor.FactorType.ANONYMOUS_S)
                {
                    // anonymous function or subroutine
                    var anoF = (FunctionClass)f.value;
                    // An anonymous function literal is compiled inline behind a Br that skips it.
                    // Its EntryPoint is the Enter, its parameters are stored from last to first,
                    // and the body is followed by Leave, Ret and a Nop. The expression's value is
                    // the FunctionClass object, pushed by the Ldc after the skipped code.
                    Add(Instruction.Br(-1, f.lineNo));
                    var jmp = CurrentAddr;
                    Add(Instruction.Enter(f.lineNo));
                    anoF.EntryPoint = CurrentAddr;

                    for (var i = anoF.PList.Count - 1; i >= 0; i--)
                    {
                        var pn = anoF.PList.getItem(i);
                        // Parameters are popped from last to first, as in a named Sub.
                        Add(Instruction.Stl(new object[] { pn }, f.lineNo));
                    }

                    var sblock = anoF.block;
                    int outerRoutine = routineLevel;
                    // routineLevel is -1 inside the body, so a Return there emits a Ret and not a
                    // Br -10 that an enclosing SubStmt would point at its own Leave. The results
                    // of the body statements are not checked.
                    routineLevel = -1;
                    foreach (Statement stmt in sblock)
                    {
                        applyStmt(stmt);
                    }
                    routineLevel = outerRoutine;
                    Add(Instruction.Leave(f.lineNo));
                    Add(Instruction.Ret(f.lineNo));
                    Add(Instruction.Nop(f.lineNo));
                    this[jmp].operand[0] = CurrentAddr;
                    Add(Instruction.Ldc(new object[] { anoF }, f.lineNo));
                }
                else
                if (f.ftype == Factor.FactorType.EXPR)
                {
                    // A bracketed subexpression is emitted recursively with the same LetStmt flag,
                    // and nothing is returned for it.
                    Expr te = (Expr)f.value;
                    lr = te.toRPN();

                    foreach (object obj in lr)
                    {
                        Instruction I = toILInst(obj, "", LetStmt);
                        if (I != null)
                        {
                            Add(I);
                        }
                    }
                }
                else
                if (f.ftype == Factor.FactorType.SHELL)
                {
                    // A shell factor. A simple one uses its text; any other appends the
                    // instructions that its ShellClass builds.
                    var shCls = (ShellClass)f.value;
                    var shCommands = "";

                    if (shCls.Simple)
                    {
                       shCommands = f.value.ToString();
                    }
                    else
                    {
                        this.AddRange(shCls.toILInst());
                    }

                    // Simple text starting with "#!" runs as an inline VBS or perl script with
                    // global bindings. Other runners emit nothing.
                    if (shCommands.IndexOf("#!") == 0)
                    {
                        var content = shCommands.Split('\n');
                        var trunner = content[0].Substring(2).Trim();
                        if (trunner.IndexOf(' ') > 0)
                        {
                            var p0 = trunner.Split(' ');
                            trunner = p0[0];
                        }
                        switch (trunner)
                        {
                            case "VBS":
                                insertVBS(shCommands, true);
                                break;
                            case "perl":
                                insertPerl(shCommands, true);
                                break;
                            case "ruby":
                                break;
                            case "python":
                                break;
                            case "node.js":
                                break;
                        }
                    }
                    else
                    {
                        // Otherwise, the first space- or tab-separated word is the program and the
                        // rest are its arguments. Standard output is redirected. Standard input is
                        // redirected only when Stdin is set, and then its text, or the local it
                        // names, is pushed before the Shell. Whatever Shell leaves on the stack is
                        // stored in the global $ExitCode.
                        ProcessStartInfo psi = new ProcessStartInfo();
                        var words = shCommands.Split(' ', '\t');
                        psi.FileName = words[0];
                        psi.Arguments = shCommands.Substring(psi.FileName.Length).Trim();
                        psi.CreateNoWindow = true;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = false;
                        if ( shCls.Stdin != "" )
                        {
                            psi.RedirectStandardInput = true;
                            if (shCls.StdinIsSymbol)
                            {
                                Add(Instruction.Ldl(new object[] { shCls.Stdin }, f.lineNo));
                            }
                            else
                            {
                                Add(Instruction.Ldc(new object[] { shCls.Stdin }, f.lineNo));
                            }
                        }
                        else
                        {
                            psi.RedirectStandardInput = false;
                        }

                        psi.UseShellExecute = false;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        Add(Instruction.Shell(new object[] { psi, shCls.Stdin != "" }, f.lineNo));
                        Add(Instruction.Sts(new object[] { "$ExitCode"}, f.lineNo));
                    }
                }
            }
            else
            if (x is Expr.Operator)
            {
                var system_operator = (Expr.Operator)x;
                // Additive and logical operators map one to one onto instructions. Operator
                // instructions carry line -1, which callers may overwrite.
                inst = new Instruction(1, -1);

                switch (system_operator)
                {
                    case Expr.Operator.ADD:
                        inst.code = Instruction.ADD;
                        inst.operand = null;
                        break;
                    case Expr.Operator.SUB:
                        inst.code = Instruction.SUB;
                        inst.operand = null;
                        break;
                    case Expr.Operator.AND:
                        inst.code = Instruction.AND;
                        inst.operand = null;
                        break;
                    case Expr.Operator.OR:
                        inst.code = Instruction.OR;
                        inst.operand = null;
                        break;
                }
            }
            else
            if (x is Term.Operator)
            {
                var system_operator = (Term.Operator)x;
                // Comparisons become a Cmp carrying its kind when a value is wanted. Otherwise
                // they become the matching branch with an empty operand, for the caller to reverse
                // and patch.
                inst = new Instruction(1, -1);

                switch (system_operator)
                {
                    case Term.Operator.MUL:
                        inst.code = Instruction.MUL;
                        inst.operand = null;
                        break;
                    case Term.Operator.DIV:
                        inst.code = Instruction.DIV;
                        inst.operand = null;
                        break;
                    case Term.Operator.REM:
                        inst.code = Instruction.REM;
                        inst.operand = null;
                        break;
                    case Term.Operator.EQ:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_EQ };
                        }
                        else
                        {
                            inst.code = Instruction.BEQ;
                            inst.operand = new object[1];
                        }
                        break;
                    case Term.Operator.NE:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_NE };
                        }
                        else
                        {
                            inst.code = Instruction.BNE;
                            inst.operand = new object[1];
                        }
                        break;
                    case Term.Operator.GT:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_GT };
                        }
                        else
                        {
                            inst.code = Instruction.BGT;
                            inst.operand = new object[1];
                        }
                        break;
                    case Term.Operator.GE:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_GE };
                        }
                        else
                        {
                            inst.code = Instruction.BGE;
                            inst.operand = new object[1];
                        }
                        break;
                    case Term.Operator.LT:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_LT };
                        }
                        else
                        {
                            inst.code = Instruction.BLT;
                            inst.operand = new object[1];
                        }
                        break;
                    case Term.Operator.LE:
                        if (LetStmt)
                        {
                            inst.code = Instruction.CMP; // COMPARE statement
                            inst.operand = new object[] { Interpreter.CMP_LE }; 
                        }
                        else
                        {
                            inst.code = Instruction.BLE;
                            inst.operand = new object[1];
                        }
                        break;
                }
            }
            return inst;
        }

        /// <summary>
        /// Swaps each conditional branch for its opposite: Beq with Bne, Bge with Blt, and Ble
        /// with Bgt. Callers use this so the branch is taken when the source condition is false,
        /// skipping the guarded code. Any other code is returned unchanged.
        /// </summary>
        private byte revCmp(byte op)
        {
            // For example, x < 5 compiles to a Blt. Reversed to Bge, it is taken when x is at
            // least 5, which skips code guarded by x < 5.
            byte reversed = op;

            switch (op)
            {
                case Instruction.BEQ:
                    reversed = Instruction.BNE;
                    break;
                case Instruction.BGE:
                    reversed = Instruction.BLT;
                    break;
                case Instruction.BNE:
                    reversed = Instruction.BEQ;
                    break;
                case Instruction.BLE:
                    reversed = Instruction.BGT;
                    break;
                case Instruction.BGT:
                    reversed = Instruction.BLE;
                    break;
                case Instruction.BLT:
                    reversed = Instruction.BGE;
                    break;
            }
            return reversed;
        }

        private List<string> setLabelLocations()
        {
            List<string> ls = new List<string>();

            // Every Goto and Gosub site that names a defined label gets that label's address.
            foreach (string KEY in (jmpAddr.Keys))
            {
                foreach (string KEY2 in labelAddr.Keys)
                {
                    if (KEY == KEY2)
                    {
                        List<int> LR = jmpAddr[KEY];

                        for (int i = 0; i < LR.Count; i++)
                        {
                            int n = LR[i];
                            Instruction inst = this[n];
                            inst.operand[0] = labelAddr[KEY2][0];
                            // A Goto is preceded by a Leave carrying the Goto's nesting level.
                            // Subtracting the label's level leaves the number of levels to unwind.
                            // For example, a jump from level 3 to a label at level 1 stores 2.
                            if (this[n - 1].code==Instruction.LEAVE && this[n-1].operand != null)
                            {
                                this[n - 1].operand[0] = (int)(this[n - 1].operand[0]) - labelAddr[KEY2][1];
                            }
                        }
                    }
                }
            }

            Instruction X;
            // Reports each label whose first instruction still carries a negative int operand.
            foreach (string KEY in labelAddr.Keys)
            {
                X = this[labelAddr[KEY][0]];

                if (X.operand != null && X.operand[0] is int && (int)X.operand[0] < 0)
                {
                    ls.Add(KEY);
                }
            }

            return ls;
        }

        /// <summary>
        /// Gives system FUNCTION and SUB definitions with no address the address of the last Call
        /// in the whole list. It then retargets every recorded call site whose name matches a
        /// compiled sub. It returns the names of the calls that are left with no target.
        /// </summary>
        private List<string> setSubLocations()
        {
            List<string> ls = new List<string>();

            foreach (Instruction cur in this)
            {
                // Any system FUNCTION or SUB still at -1 gets the address of the last Call in the
                // whole list, because the inner scan keeps overwriting the address.
                if (cur.code == Instruction.GSYM)
                {
                    SymbolDef sdef = (SymbolDef)cur.operand[1];
                    if (sdef.type == SymbolTable.FUNCTION ||
                        sdef.type == SymbolTable.SUB)
                    {
                        if (sdef.addr < 0)
                        {
                            for (var i = 0; i < this.Count; i++)
                            {
                                Instruction x = this[i];
                                if (x.code == Instruction.CALL)
                                {
                                    sdef.addr = i;
                                }
                            }
                        }
                    }
                }
            }

            Instruction n;

            // For example, a Call Foo compiled before Sub Foo leaves a Brs -1 at address 50. If
            // Foo's Enter is at 80, the operand becomes 80.
            foreach (string KEY in symbolAddr.Keys)
            {
                foreach (int KEY2 in brsAddr.Keys)
                {
                    if (KEY == brsAddr[KEY2])
                    {
                        n = this[KEY2];
                        n.operand[0] = symbolAddr[KEY];
                    }
                }
            }

            // A Call statement (no Factor operand) still at -1 names no Sub.
            foreach (int KEY2 in brsAddr.Keys)
            {
                n = this[KEY2];
                // Expression calls carry a Factor as a third operand, so they are never reported
                // here.
                if (n.operand.Length < 3 && n.operand[0] is int && (int)n.operand[0] < 0)
                {
                    ls.Add(brsAddr[KEY2] + " (line " + n.lineNo + ")");
                }
            }

            return ls;
        }

        /// <summary>
        /// Resolves loop placeholders between p0 and the last instruction. Br -2 (exit) becomes p1,
        /// the loop's Leave, and Br -1 (continue) becomes p2, or p0 when none is given. Inner loops call this before their
        /// enclosing loop does, so each placeholder is consumed by the innermost loop around it.
        /// Every Br in the range must carry an int operand, or the cast throws.
        /// </summary>
        private void setPendingAddress(int p0, int p1, int p2 = -1)
        {
            // Other negative operands, such as -10, are left for SubStmt. The range stops just
            // before the loop's Leave.
            for (int i = p0, j = CurrentAddr; i < j; i++)
            {
                if (this[i].code == Instruction.BR && (int)this[i].operand[0] == -2)
                {
                    this[i].operand[0] = p1;
                }
                else if (this[i].code == Instruction.BR && (int)this[i].operand[0] == -1)
                {
                    this[i].operand[0] = p2 < 0 ? p0 : p2;
                }
            }
        }

        /// <summary>
        /// Emits an expression through toILInst. With the default LetStmt false, comparisons become
        /// branches, not values.
        /// </summary>
        private void addExprCode(Expr expr, string objName = "", bool LetStmt = false)
        {
            Instruction inst;
            List<object> lr = expr.toRPN();

            foreach (object obj in lr)
            {
                inst = toILInst(obj, objName, LetStmt);

                if (inst != null)
                {
                    this.Add(inst);
                }
            }
        }

        /// <summary>
        /// A condition that is not a single comparison (And/Or, a lone factor or a bracket) is
        /// computed as a value and then branched on.
        /// </summary>
        private static bool conditionIsValue(Expr expr)
        {
            // For example, a single term flagged boolean, such as a > b, ends in a branch. Two or
            // more terms, or one term not flagged boolean, are computed as a value.
            return expr.terms.Count > 1 || !expr.terms[0].boolean;
        }

        /// <summary>
        /// A plain name in a routine of a class or module names the member that it declares,
        /// otherwise a local.
        /// </summary>
        private string memberName(string name)
        {
            // For example, in class Point with a recorded symbol Point.x, "x" becomes "Point.x".
            // "@x" and names without such a symbol are returned unchanged. Outside a class,
            // className is empty, so only a symbol named ".x" would match.
            return name.IndexOf('@') != 0 && RefSymbol.findName(symbolList, className + "." + name) >= 0 ? className + "." + name : name;
        }

        private object getExprValue(Expr e)
        {
            // Returns only the first factor's value and emits no code. Callers use it where a
            // literal is expected: label numbers, steps, initializers and modes.
            Factor f = (Factor)e.terms[0].factors[0];

            return f.value;
        }

        /// <summary>
        /// Emits a Gsym definition for each system item, then a jumped-over stub block. Each
        /// FUNCTION or SUB gets an optional Convert, a Call and a Ret.
        /// </summary>
        public void includeSystemCore()
        {
            // Function and sub definitions start with address -1 and every other item with 0. info
            // keeps the item's operand, parameter list and conversion, and the conversion is read
            // back below.
            foreach (SystemItem si in score)
            {
                SymbolDef sdef = new SymbolDef();
                sdef.system = true;
                sdef.readOnly = (si.itemType == SystemItem.SystemItemType.CONST || si.itemType == SystemItem.SystemItemType.FUNCTION || si.itemType == SystemItem.SystemItemType.SUB);
                sdef.addr = (si.itemType == SystemItem.SystemItemType.FUNCTION || si.itemType == SystemItem.SystemItemType.SUB) ? -1 : 0;
                sdef.type = getSymbolType(si.itemType);
                sdef.value = si.value;
                sdef.info = new List<object>() { si.operand, si.plist, si.convertParam };

                Add(new Instruction(Instruction.GSYM, new object[] { si.name, sdef }, -1));
            }
            // A Br over the stubs, patched to the Nop that closes them.
            Add(Instruction.Br(-1, 0));

            {
                int codeStart = CurrentAddr;

                List<Instruction> ilist = new List<Instruction>();
                // Scans every Gsym in the list (when called first from apply, these are only the
                // system definitions just added) and queues one stub per function or sub, in
                // definition order.
                foreach (Instruction I in this)
                {
                    if (I.code == Instruction.GSYM)
                    {
                        SymbolDef sdef = (SymbolDef)I.operand[1];
                        if (sdef.type == SymbolTable.FUNCTION || sdef.type == SymbolTable.SUB)
                        {
                            // options[1] is the qualifier of the name: "A.B" for "A.B.C", and
                            // empty for a name without dots.
                            string names = (string)I.operand[0];
                            var names2 = names.Split('.');
                            object[] options = new object[2];
                            options[0] = names; // cCall looks the stub up in globals by its full name
                            options[1] = "";
                            if (names2.Length > 1)
                            {
                                for (int i = 0; i < names2.Length - 1; i++)
                                {
                                    options[1] += names2[i];
                                    if (i < names2.Length - 2)
                                    {
                                        options[1] += ".";
                                    }
                                }
                            }

                            var seq = (List<object>)sdef.info;
                            SystemItem.SystemItemConvert convert = (SystemItem.SystemItemConvert)seq[2];
                            if (convert != SystemItem.SystemItemConvert.NONE)
                            {
                                ilist.Add(new Instruction(Instruction.CONVERT, new object[] { convert },-1));
                            }
                            ilist.Add(new Instruction(Instruction.CALL, options,0));
                            ilist.Add(new Instruction(Instruction.RET, null,0)); // Return(0)
                            // This is the address the Call will have once ilist is appended. For
                            // example, with Count 10 and no conversion, ilist holds 2 entries and
                            // start is 10. With a conversion it holds 3 and start is 11, past the
                            // Convert.
                            int start = this.Count + ilist.Count - 2;
                            // The RefSymbol registers the stub, so toILInst and CallStmt can find
                            // it as a SUB or FUNCTION at level 0.
                            RefSymbol rsym = new RefSymbol((string)I.operand[0], (sdef.type == SymbolTable.SUB) ? RefSymbolType.SUB : RefSymbolType.FUNCTION, 0, null, start, true, true,false);
                            symbolList.Add(rsym);
                        }
                    }
                }
                // The scan starts at the first stub. The definitions and the stubs are in the same
                // order, so each definition takes the next unclaimed Call.
                int n = CurrentAddr + 1;
                AddRange(ilist);

                Add(Instruction.Nop(-1));
                // The Br before the stubs now lands on this Nop, which apply records as
                // sysIncludeAddr.
                this[codeStart].operand[0] = CurrentAddr;

                // Each definition still at -1 claims the next Call found from n onward.
                for (var i = 0; i < this.Count; i++)
                {
                    Instruction X = this[i];
                    if (X.code == Instruction.GSYM)
                    {
                        SymbolDef sdef = (SymbolDef)X.operand[1];
                        if (sdef.type == SymbolTable.FUNCTION || sdef.type == SymbolTable.SUB)
                        {
                            if (sdef.addr < 0)
                            {
                                for (var j = n; j < this.Count; j++)
                                {
                                    Instruction X2 = this[j];
                                    Instruction X3 = this[j - 1];
                                    if (X2.code == Instruction.CALL)
                                    {
                                        // When a conversion precedes the call, the definition
                                        // points at the Convert so the conversion runs first. The
                                        // RefSymbol above points at the Call itself.
                                        if (X3.code == Instruction.CONVERT)
                                        {
                                            sdef.addr = j - 1;
                                        }
                                        else
                                        {
                                            sdef.addr = j;
                                        }
                                        n = j + 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a system item kind to a symbol table type. Any kind not listed maps to SCALAR.
        /// </summary>
        private int getSymbolType(SystemItem.SystemItemType t)
        {
            int ret = SymbolTable.SCALAR;

            switch (t)
            {
                case SystemItem.SystemItemType.CONST:
                    ret = SymbolTable.SCALAR;
                    break;
                case SystemItem.SystemItemType.VAR:
                    ret = SymbolTable.SCALAR;
                    break;
                case SystemItem.SystemItemType.OBJECT:
                    ret = SymbolTable.OBJECT;
                    break;
                case SystemItem.SystemItemType.FUNCTION:
                    ret = SymbolTable.FUNCTION;
                    break;
                case SystemItem.SystemItemType.SUB:
                    ret = SymbolTable.SUB;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Returns the type of the first symbol with exactly this name, or ERROR when there is
        /// none.
        /// </summary>
        public RefSymbolType getRefSymbolType(string name)
        {
            var q = from sym in this.symbolList
                    where sym.name == name
                    select sym.symType;

            if (q.Count() == 0)
            {
                return RefSymbolType.ERROR;
            }
           
            return q.First();
        }

        /// <summary>
        /// Same as the string form, using the name's full text.
        /// </summary>
        public RefSymbolType getRefSymbolType(Factor.Name fname)
        {
            var name = fname.ToString();

            var q = from sym in this.symbolList
                    where sym.name == name
                    select sym.symType;

            if (q.Count() == 0)
            {
                return RefSymbolType.ERROR;
            }

            return q.First();
        }

        /// <summary>
        /// Returns the index of the first symbol with exactly this name, or -1. Entries are
        /// appended, so the oldest matching entry is the one found.
        /// </summary>
        public int getRefSymbolIndex(string name)
        {
            for (var i = 0; i < symbolList.Count; i++)
            {
                if (symbolList[i].name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Registers one class body statement on the ClassClass before it is compiled. Methods and
        /// constructors keep their name and the Enter address. A Dim becomes a field under an "@"
        /// name with address -1. A Const or a Shared becomes a shared field under an "@@" name,
        /// with address -2 or -3. Other statement kinds register nothing.
        /// </summary>
        private void applyClass(ClassClass cls, Statement stmt, int addr)
        {
            var ci = new ClassItem(ClassItemType.METHOD_F);
            ci.Name = stmt.name;
            string name = "";

            switch (stmt.stmtType)
            {
                case Statement.StmtType.METHOD_S:
                    ci.ItemType = ClassItemType.METHOD_S;
                    ci.ReadOnly = true;
                    ci.Shared = false;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = addr;
                    cls.Add(stmt.name, ci);
                    break;
                case Statement.StmtType.METHOD_F:
                    ci.ItemType = ClassItemType.METHOD_F;
                    ci.ReadOnly = true;
                    ci.Shared = false;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = addr;
                    cls.Add(stmt.name, ci);
                    break;
                case Statement.StmtType.CONSTRUCTOR:
                    ci.ItemType = ClassItemType.CONSTRUCTOR;
                    ci.ReadOnly = true;
                    ci.Shared = false;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = addr;
                    cls.Add(stmt.name, ci);
                    break;
                case Statement.StmtType.DIM:
                    ci.ItemType = ClassItemType.GET_FIELD;
                    ci.ReadOnly = false;
                    ci.Shared = false;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = -1;
                    if (stmt.name[0] != '@')
                    {
                        name = "@" + stmt.name;
                    }
                    else
                    {
                        name = stmt.name;
                    }
                    cls.Add(name, ci);
                    break;
                case Statement.StmtType.CONST:
                    ci.ItemType = ClassItemType.GET_FIELD;
                    ci.ReadOnly = true;
                    ci.Shared = true;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = -2; // shared constant
                    if (stmt.name.IndexOf("@@") != 0)
                    {
                        name = "@@" + stmt.name;
                    }
                    else
                    {
                        name = stmt.name;
                    }
                    cls.Add(name, ci);
                    break;
                case Statement.StmtType.SHARED:
                    ci.ItemType = ClassItemType.GET_FIELD;
                    ci.ReadOnly = false;
                    ci.Shared = true;
                    ci.ItemVisibility = ClassItemVisibility.PUBLIC;
                    ci.Address = -3; // shared variable
                    if (stmt.name.IndexOf("@@") != 0)
                    {
                        name = "@@" + stmt.name;
                    }
                    else
                    {
                        name = stmt.name;
                    }
                    cls.Add(name, ci);
                    break;
                case Statement.StmtType.CONTINUE:
                    break;
            }
        }

        /// <summary>
        /// Lists the instructions with six-digit, zero-padded addresses. Unless sysIncludeDump is
        /// set, addresses up to sysIncludeAddr + 1 are skipped but still counted, so the numbers
        /// shown stay real addresses. For example, with sysIncludeAddr 41 the listing starts at
        /// 000043.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            if (Count == 0)
            {
                sb.Append("IL: empty.\n");
            }
            else
            {
                int n = 0;

                sb.Append(String.Format("IL: instruction count= {0:g}\n", Count));

                foreach (Instruction I in this)
                {
                    if (sysIncludeDump == false && n <= sysIncludeAddr + 1)
                    {
                        n++;
                    }
                    else
                    {
                        sb.Append(String.Format("{0:0#####}: {1:g}\n", n, I.ToString()));
                        n++;
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Concatenates the text of each symbol, with no separator.
        /// </summary>
        public string RefSymbols()
        {
            var sb = new StringBuilder();

            foreach (RefSymbol R in symbolList)
            {
                sb.Append(R.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Calls the closure once per instruction, in address order.
        /// </summary>
        public void Each(EachClosure closure)
        {
            var vm = this.GetEnumerator();
            while (vm.MoveNext())
            {
                closure(vm.Current);
            }
        }

        //find realname of importName

        public string FindImportName(string name)
        {
            // Returns the first imported namespace whose type exposes a member with this name.
            // An import that names no type (a namespace) has no members to look at.
            foreach (string ns in this.importNames)
            {
                var t = Type.GetType(ns);
                if (t == null)
                {
                    continue;
                }
                var mi = t.GetMember(name);
                if ( mi.Length > 0 )
                {
                    return ns;
                }
            }
            return null;
        }

        /// <summary>
        /// Each line is an optional numeric label, a mnemonic, then operands, with # starting a
        /// comment. The #! line and blank lines are skipped. A branch whose operand is a label
        /// number is rewritten to that label's address.
        /// </summary>
        private bool insertIL(string[] content)
        {
            // Addresses start at the current end of the list. Label numbers are local to this
            // block and are kept in a dictionary that shadows the labelAddr field.
            int basis = Count;
            int codeAddr = basis;

            Regex resAddress = new Regex(@"^\d+");
            Regex resMnemonic = new Regex(@"^\w+");
            // Words are split at whitespace or a colon, so "10:LDC 5" gives 10, LDC and 5.
            Regex resSepChar = new Regex(@"\s+|:");

            Dictionary<int, int> labelAddr = new Dictionary<int, int>();

            string mnemonic = "";
            List<string> operands = new List<string>();

            foreach (string str in content)
            {
                if (str.IndexOf("#!") != 0)
                {
                    string nstr = str.Trim();
                    char bb = '\0';
                    if ( nstr.Length > 0 )
                    {
                        bb = nstr[0];
                    }
                    switch (bb)
                    {
                        case '\0':
                        case '#':
                            continue;
                    }
                    var words = resSepChar.Split(nstr);
                    if (words.Length == 0)
                    {
                        return false;
                    }
                    int ptr = 0;
                    if (resAddress.IsMatch(words[0]))
                    {
                        // A leading number labels the address of this line's instruction.
                        // Repeating a number within one block makes Dictionary.Add throw.
                        labelAddr.Add(Int32.Parse(words[0]), codeAddr);
                        ptr = 1;
                    }
                    if (resMnemonic.IsMatch(words[ptr]))
                    {
                        mnemonic = words[ptr].ToUpper();
                    }
                    else
                    {
                        return false;
                    }
                    for (int i = ptr + 1; i < words.Length; i++)
                    {
                        if (words[i].Length == 0)
                        {
                            continue;
                        }
                        // A word starting with "#" ends the operands.
                        if (words[i].Substring(0, 1) == "#")
                            break;
                        operands.Add(words[i]);
                    }

                    byte code = Instruction.getCode(mnemonic);
                    // LDC operands become an int if they parse as one, otherwise a double,
                    // otherwise they stay as strings. Other instructions keep string operands.
                    if (code == Instruction.LDC )
                    {
                         int n1;
                         double n2;
                         if ( Int32.TryParse(operands[0],out n1 ))
                         {
                             Add(new Instruction(code, new object[] { n1 }, -1));
                             codeAddr++;
                         }
                         else
                         if ( double.TryParse(operands[0],out n2 ))
                         {
                             Add(new Instruction(code, new object[] { n2 }, -1));
                             codeAddr++;
                         }
                         else
                         {
                             Add(new Instruction(code, operands.ToArray(), -1));
                             codeAddr++;
                         }
                    }
                    else
                    {
                        Add(new Instruction(code, operands.ToArray(), -1));
                        codeAddr++;
                    }
                    operands.Clear();
                }
            }
            int last = codeAddr;
            codeAddr = basis;
            // For example, with the block starting at 100, "10:LDC 5" followed by "BR 10" turns
            // the Br's operand "10" into 100.
            for (; codeAddr < last; codeAddr++)
            {
                if (base[codeAddr].code == Instruction.BR || base[codeAddr].code == Instruction.BEQ ||
                    base[codeAddr].code == Instruction.BNE || base[codeAddr].code == Instruction.BLT ||
                    base[codeAddr].code == Instruction.BLE || base[codeAddr].code == Instruction.BGT ||
                    base[codeAddr].code == Instruction.BGE)
                {
                    foreach (var k in labelAddr.Keys)
                    {
                        if (base[codeAddr].operand[0] as string == k.ToString())
                        {
                            base[codeAddr].operand = new object[] { labelAddr[k] };
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Turns SQL text into code that binds variables and runs each statement. Each statement is
        /// stored in a GUID-named variable, and every "$name;" in it is replaced with the value of
        /// the variable name through the Replace routine. The result goes to SYSCALL_QUERY when it
        /// starts with SELECT or select followed by whitespace, and to SYSCALL_EXEC_NONQUERY
        /// otherwise.
        /// </summary>
        private void insertSQL(string[] content, string separator, bool global)
        {
            Regex sql_Query = new Regex(@"^SELECT\s|^select\s");
            // Matches each "$name;", which binds variable "name"; the text is substituted through
            // Replace.
            Regex sql_Bind = new Regex(@"\$\w+;");
            string S;
            var main = new List<String>();
            var sb = new StringBuilder(); 
            // Without a separator, every line is a statement, including the "#!" line, which the
            // "#" filter below skips.
            if (separator == "")
            {
                main.AddRange(content);
            }
            else
            {
                // With a separator, the lines after the header are joined with spaces until a line
                // whose first separator is its last character. For example, with ";", "SELECT *"
                // and "FROM t;" give "SELECT * FROM t". Text left without a terminator becomes a
                // final statement.
                var sn = separator[0];
                for ( int i = 1; i < content.Length; i++)
                {
                     S = content[i].Trim();
                     if ( S.Length == 0 || S.StartsWith("--") || S.StartsWith("#") )
                     {
                         continue;
                     }
                     var x = S.IndexOf(sn);
                     if ( x == S.Length - 1 )
                     {
                         sb.Append(S.Substring(0,S.Length-1));
                         main.Add(sb.ToString());
                         sb = new StringBuilder();
                     }
                     else 
                     {
                         sb.Append(S);
                         sb.Append(' ');
                     }
                }
                if ( sb.Length > 0) { main.Add(sb.ToString()); }
            }

            for (int i = 0; i < main.Count; i++)
            {
                S = main[i].Trim();

                if (S.Length == 0 || S.StartsWith("--") || S.StartsWith("#"))
                {
                    continue;
                }

                MatchCollection mc = sql_Bind.Matches(S);

                string gid = Guid.NewGuid().ToString();
                this.Add(Instruction.Ldc(S, -1));
                if (global)
                {
                    this.Add(Instruction.Sts(new object[] { gid }, -1));
                }
                else
                {
                    this.Add(Instruction.Stl(new object[] { gid }, -1));
                }
                foreach (Match m in mc)
                {
                    // Strips the "$" and the ";", so "$id;" binds the variable id.
                    var v = m.Value.Substring(1,m.Value.Length-2);
                    if (global)
                    {
                        this.Add(Instruction.Lds(new object[] { gid }, -1));
                        this.Add(Instruction.Ldc(new object[] { m.Value}, -1));
                        this.Add(Instruction.Lds(new object[] { v}, -1));
                        // The Brs calls Replace by name, with the instruction after it as the
                        // return address.
                        this.Add(Instruction.Brs(new object[] { "Replace", CurrentAddr + 2 }, -1));
                        this.Add(Instruction.Sts(new object[] { gid }, -1));
                    }
                    else
                    {
                        this.Add(Instruction.Ldl(new object[] { gid }, -1));
                        this.Add(Instruction.Ldc(new object[] { m.Value }, -1));
                        this.Add(Instruction.Ldl(new object[] { v }, -1));
                        this.Add(Instruction.Brs(new object[] { "Replace", CurrentAddr + 2 }, -1));
                        this.Add(Instruction.Stl(new object[] { gid }, -1));
                    }
                }

                if ( global )
                {
                    this.Add(Instruction.Lds(new object[] { gid }, -1));
                }
                else
                {
                    this.Add(Instruction.Ldl(new object[] { gid }, -1));
                }
                if (sql_Query.IsMatch(S))
                {
                    this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_QUERY }, 0));
               }
                else
                {
                    this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_EXEC_NONQUERY }, 0));
                }
            }
        }

        /// <summary>
        /// Runs the body after the "#!" line as VBScript through SYSCALL_EXEC_VBS and stores the
        /// result in the global $ExitCode. Bindings work as in insertSQL, but the pattern is greedy
        /// and "." stops at a line break, so a match runs from "$" to the last ";" on that line.
        /// </summary>
        private void insertVBS(string content, bool global)
        {
            Regex sql_Bind = new Regex(@"\$\w.*;");

            int n = content.IndexOf('\n');
            // Drops the first line, the "#!" header.
            content = content.Substring(n + 1);
            MatchCollection mc = sql_Bind.Matches(content);

            string gid = Guid.NewGuid().ToString();
            this.Add(Instruction.Ldc(content, -1));
            if (global)
            {
                this.Add(Instruction.Sts(new object[] { gid }, -1));
            }
            else
            {
                this.Add(Instruction.Stl(new object[] { gid }, -1));
            }
            foreach (Match m in mc)
            {
                var v = m.Value.Substring(1, m.Value.Length - 2);
                if (global)
                {
                    this.Add(Instruction.Lds(new object[] { gid }, -1));
                    this.Add(Instruction.Ldc(new object[] { m.Value }, -1));
                    this.Add(Instruction.Lds(new object[] { v }, -1));
                    // Replace is called by a Brs that holds only the name.
                    this.Add(Instruction.Brs(new object[] { "Replace" }, -1));
                    this.Add(Instruction.Sts(new object[] { gid }, -1));
                }
                else
                {
                    this.Add(Instruction.Ldl(new object[] { gid }, -1));
                    this.Add(Instruction.Ldc(new object[] { m.Value }, -1));
                    this.Add(Instruction.Ldl(new object[] { v }, -1));
                    this.Add(Instruction.Brs(new object[] { "Replace" }, -1));
                    this.Add(Instruction.Stl(new object[] { gid }, -1));
                }
            }

            if (global)
            {
                this.Add(Instruction.Lds(new object[] { gid }, -1));
            }
            else
            {
                this.Add(Instruction.Ldl(new object[] { gid }, -1));
            }
            this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_EXEC_VBS }, 0));
            this.Add(Instruction.Sts(new object[] { "$ExitCode" }, -1));
        }

        /// <summary>
        /// Same as insertVBS, except that the script runs through SYSCALL_EXEC_PERL.
        /// </summary>
        private void insertPerl(string content, bool global)
        {
            Regex sql_Bind = new Regex(@"\$\w.*;");
            int n = content.IndexOf('\n');
            content = content.Substring(n + 1);
            MatchCollection mc = sql_Bind.Matches(content);

            string gid = Guid.NewGuid().ToString();

            this.Add(Instruction.Ldc(content, -1));
            if (global)
            {
                this.Add(Instruction.Sts(new object[] { gid }, -1));
            }
            else
            {
                this.Add(Instruction.Stl(new object[] { gid }, -1));
            }
            foreach (Match m in mc)
            {
                var v = m.Value.Substring(1, m.Value.Length - 2);
                if (global)
                {
                    this.Add(Instruction.Lds(new object[] { gid }, -1));
                    this.Add(Instruction.Ldc(new object[] { m.Value }, -1));
                    this.Add(Instruction.Lds(new object[] { v }, -1));
                    this.Add(Instruction.Brs(new object[] { "Replace" }, -1));
                    this.Add(Instruction.Sts(new object[] { gid }, -1));
                }
                else
                {
                    this.Add(Instruction.Ldl(new object[] { gid }, -1));
                    this.Add(Instruction.Ldc(new object[] { m.Value }, -1));
                    this.Add(Instruction.Ldl(new object[] { v }, -1));
                    this.Add(Instruction.Brs(new object[] { "Replace" }, -1));
                    this.Add(Instruction.Stl(new object[] { gid }, -1));
                }
            }

            if (global)
            {
                this.Add(Instruction.Lds(new object[] { gid }, -1));
            }
            else
            {
                this.Add(Instruction.Ldl(new object[] { gid }, -1));
            }
            this.Add(Instruction.Syscall(new object[] { Interpreter.SYSCALL_EXEC_PERL }, 0));
            this.Add(Instruction.Sts(new object[] { "$ExitCode" }, -1));

        }

        /// <summary>
        /// Emits an expression with LetStmt true, so comparisons yield values. LetStmt uses it for
        /// index expressions.
        /// </summary>
        private void AddInstructions(Expr e)
        {
            List<object> lr = e.toRPN();
            foreach (object obj in lr)
            {
                Instruction inst = toILInst(obj, "" , true);
                if (inst != null)
                {
                    this.Add(inst);
                }
            }
        }
    }
}
