/*
 * Turns the scanner's tokens into a tree of statements. apply reads one statement at ptr, picks a
 * reader by its first token and leaves ptr on the ';' that ends the statement. Readers of
 * statements with bodies get Blocks from newBlock, and Block.apply builds one nested Statement per
 * line until it meets an expected closer, so the two classes recurse into each other and each body
 * adds one to level. A reader stores its conditions and values in exprs, its bodies in blocks, and
 * its names, parameters or members in name, plist and variable. A failure logs one coded error and
 * returns false, and every caller passes that false straight up without reading further.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nbasic
{
    /// <summary>
    /// One statement of the program, read from the token list by apply. Statements that have a
    /// body read it themselves into blocks, so the Parser sees only the top-level statements.
    /// </summary>
    [Serializable]
    public class Statement
    {
        /// <summary>
        /// Inside a Class body, Sub and Function become METHOD_S, METHOD_F or CONSTRUCTOR. Inside a
        /// Module they become METHOD_S or METHOD_F with sHared set. Elsewhere they stay SUB or
        /// FUNCTION (see applySub).
        /// </summary>
        public enum StmtType
        {
            NOP, ASSERT, BLOCK, CALL, CLASS, CONST, CONSTRUCTOR, CONTINUE, DIM, DO_UNTIL, DO_WHILE, END, ENUM,
            EVENT, EXIT, FOR, FOREACH, FUNCTION, GOSUB, GOTO, IF, IMPORTS, INCLUDE, LET, METHOD_F, METHOD_S,
            MODULE, PRINT, RAISE, RETURN, SELECT, SHARED, SHELL, SUB, SYNCHRONIZED, SYSTEM, TRY, USING, WHILE
        };

        /// <summary>
        /// Passed as the stage of every error this class logs.
        /// </summary>
        public const string StageName = "Parser";

        public int lineNo;
        public int label;                   // a line number written before the statement, 0 if none
        public int level;                   // nesting depth: 0 at the top of the program
        public string name = "";
        public string parentName;           // the class or module the statement belongs to, or ""
        public string letOperator = "";     // "=", "+=", "-=" ... of an assignment
        public StmtType stmtType;
        public StmtType? parent;            // the type of the statement that owns this one
        public bool sHared;
        public bool pRivate;
        /// <summary>
        /// The order depends on the statement. For holds "i = start", the limit, then an optional
        /// step. For Each holds the loop variable, then the collection. If holds one condition per
        /// If or ElseIf. Select holds the subject, then one value per Case. Raise holds the
        /// condition (if any) first and the value last.
        /// </summary>
        public List<Expr> exprs = new List<Expr>();
        /// <summary>
        /// If has one block per branch, Select one per Case, and Try has the body, then Catch and
        /// Finally blocks marked by Block.info. Other statements with a body have exactly one.
        /// </summary>
        public List<Block> blocks = new List<Block>();
        /// <summary>
        /// Holds the parameters of a Sub or Function, the size of Dim name[n], the members of an
        /// Enum with their values, or the data text of End under key "0".
        /// </summary>
        public Factor.ParamList plist;
        public object variable;             // FOR: the loop variable; LET, USING: {name, index or key, global}
        /// <summary>
        /// Set only for a Class written with a base class in parentheses; null otherwise.
        /// </summary>
        public object baseClassName;

        [NonSerialized]
        private LogClass logger;
        [NonSerialized]
        private bool inline;                // the statement of a one-line If, which may end at Else

        public Statement(LogClass log, int level, StmtType type, StmtType? parent, string parentName)
        {
            logger = log;
            this.level = level;
            this.stmtType = type;
            this.parent = parent;
            this.parentName = parentName ?? "";
            // Starts empty rather than null, so ToString and readers that never set it can still
            // read Count.
            plist = new Factor.ParamList(log);
        }

        /// <summary>
        /// { name, -1 for a scalar / an int index / an Expr index / a hash key, global }
        /// </summary>
        public object[] getVariable()
        {
            // Meant for LET and USING, where variable is a three-element array. On a FOR it holds
            // a string, and this cast throws.
            return (object[])variable;
        }

        /// <summary>
        /// Reads one statement at ptr and leaves ptr on the ";" that ends it. Returns false after
        /// logging an ST error (or the EX error of an expression).
        /// </summary>
        public bool apply(Scanner tokens, ref int ptr)
        {
            Token t = tokens[ptr];
            lineNo = t.lineNo;
            // A number first on the line is a label: "10 Print x" gives label 10 and a PRINT. A
            // label alone on its line gives a NOP that keeps the label.
            if (t.attr == Token.TokenAttr.NUM)
            {
                label = int.Parse(t.symbol);
                t = tokens[++ptr];
                if (t.symbol == ";")
                {
                    stmtType = StmtType.NOP;
                    return true;
                }
            }
            // Private and Shared before a declaration
            while (isWords(tokens, ptr, "Private") || (isWords(tokens, ptr, "Shared") && tokens[ptr + 1].attr == Token.TokenAttr.KEYWORD))
            {
                // "Private Shared Sub f" passes through this loop twice. Shared counts as a
                // modifier only before a keyword, so "Shared x = 1" leaves the loop at once and is
                // read by the "shared" case as a declaration.
                if (isWords(tokens, ptr, "Private"))
                    pRivate = true;
                else
                    sHared = true;
                ptr++;
                // Each modifier must be followed by a declaration keyword or another modifier.
                // "Private x = 1" fails here with ST038.
                if (!isWords(tokens, ptr, "Sub") && !isWords(tokens, ptr, "Function") && !isWords(tokens, ptr, "Dim") &&
                    !isWords(tokens, ptr, "Const") && !isWords(tokens, ptr, "Class") && !isWords(tokens, ptr, "Module") &&
                    !isWords(tokens, ptr, "Enum") && !isWords(tokens, ptr, "Shared") && !isWords(tokens, ptr, "Private"))
                {
                    return error("ST038", tokens[ptr]);
                }
            }
            t = tokens[ptr];

            if (t.attr == Token.TokenAttr.SHELL)
            {
                // The scanner delivers a shell line as one token. Its whole text becomes name.
                stmtType = StmtType.SHELL;
                name = t.symbol;
                ptr++;
                return endOfStatement(tokens, ref ptr);
            }
            // Self is a keyword, not an ID, so it has to be tested by word to start an assignment
            // or a call.
            if (t.attr == Token.TokenAttr.ID || isWords(tokens, ptr, "Self"))
            {
                return applyLetOrCall(tokens, ref ptr);
            }
            if (t.attr != Token.TokenAttr.KEYWORD)
            {
                return error("ST001", t);
            }
            // Keywords are matched case-insensitively, so "PRINT" and "print" reach the same case.
            switch (t.symbol.ToLower())
            {
                case "let":
                    ptr++;
                    return applyLetOrCall(tokens, ref ptr);
                case "call":
                    ptr++;
                    return applyCall(tokens, ref ptr);
                case "print":
                    return applyExprs(tokens, ref ptr, StmtType.PRINT, "ST035");
                case "assert":
                    return applyExprs(tokens, ref ptr, StmtType.ASSERT, "ST002");
                case "return":
                    stmtType = StmtType.RETURN;
                    ptr++;
                    // "Return" followed directly by ';' leaves exprs empty. Otherwise exprs holds
                    // one expression.
                    return (tokens[ptr].symbol == ";" || addExpr(tokens, ref ptr)) && endOfStatement(tokens, ref ptr);
                case "end":
                    return applyEnd(tokens, ref ptr);
                case "if":
                    return applyIf(tokens, ref ptr);
                case "while":
                    stmtType = StmtType.WHILE;
                    ptr++;
                    // The condition comes first and is tested before the body, which runs to End
                    // While.
                    return addExpr(tokens, ref ptr) && endOfStatement(tokens, ref ptr) && addBlock(tokens, ref ptr, "ST040", "End While");
                case "do":
                    return applyDo(tokens, ref ptr);
                case "for":
                    // "For" followed by "Each" picks the collection loop. Otherwise it is a
                    // counted loop.
                    return isWords(tokens, ptr + 1, "Each") ? applyForEach(tokens, ref ptr) : applyFor(tokens, ref ptr);
                case "select":
                    return applySelect(tokens, ref ptr);
                case "goto":
                    return applyJump(tokens, ref ptr, StmtType.GOTO);
                case "gosub":
                    return applyJump(tokens, ref ptr, StmtType.GOSUB);
                case "exit":
                    return applyExit(tokens, ref ptr, StmtType.EXIT);
                case "continue":
                    return applyExit(tokens, ref ptr, StmtType.CONTINUE);
                case "sub":
                case "function":
                    return applySub(tokens, ref ptr);
                case "dim":
                    return applyDim(tokens, ref ptr, StmtType.DIM);
                case "const":
                    return applyDim(tokens, ref ptr, StmtType.CONST);
                case "shared":
                    return applyDim(tokens, ref ptr, StmtType.SHARED);
                case "raise":
                    return applyRaise(tokens, ref ptr);
                case "event":
                    return applyEvent(tokens, ref ptr);
                case "class":
                case "module":
                    return applyClass(tokens, ref ptr);
                case "enum":
                    return applyEnum(tokens, ref ptr);
                case "imports":
                    return applyImports(tokens, ref ptr);
                case "include":
                    stmtType = StmtType.INCLUDE;
                    // Include keeps no operands. Its tokens up to the ';' are skipped.
                    while (tokens[ptr].symbol != ";")
                        ptr++;
                    return true;
                case "try":
                    return applyTry(tokens, ref ptr);
                case "using":
                    return applyUsing(tokens, ref ptr);
                case "synchronized":
                    stmtType = StmtType.SYNCHRONIZED;
                    ptr++;
                    return endOfStatement(tokens, ref ptr) && addBlock(tokens, ref ptr, "ST029", "End Synchronized");
                case "begin":
                    stmtType = StmtType.BLOCK;
                    ptr++;
                    // A Begin block may have a name. The name is optional and must be an ID.
                    if (tokens[ptr].attr == Token.TokenAttr.ID)
                        name = tokens[ptr++].symbol;
                    return endOfStatement(tokens, ref ptr) && addBlock(tokens, ref ptr, "ST030", "End");
                case "systemusedline":
                    stmtType = StmtType.SYSTEM;
                    ptr++;
                    // Only a number literal may follow; it is then read as an expression into
                    // exprs[0].
                    if (tokens[ptr].attr != Token.TokenAttr.NUM)
                        return error("ST039", tokens[ptr]);
                    return addExpr(tokens, ref ptr) && endOfStatement(tokens, ref ptr);
                case "case":
                    // Case is consumed by applySelect itself, so reaching it here means it stands
                    // outside any Select.
                    return error("ST015", t);
            }
            // A closing word where a statement should start, such as a stray "End If", gives
            // ST033. Any other keyword gives ST001.
            return error(isCloser(tokens, ptr) ? "ST033" : "ST001", t);
        }

        // ---- assignments and calls

        /// <summary>
        /// target = expr, target += expr ...; the target is a name, name[index], name["key"] or
        /// Self.name. Anything else that starts with a name is a call.
        /// </summary>
        private bool applyLetOrCall(Scanner tokens, ref int ptr)
        {
            // The start is kept so the whole line can be read again as a call when it turns out
            // not to be an assignment.
            int start = ptr;
            var target = new Factor.Name(logger);
            target.apply(tokens, ref ptr);
            object index = -1;
            // An assignment target may carry one subscript. "a[1] = 2" stores index 1 and "a["k"]
            // = 2" stores the key "k". "a[i] = 2" keeps the Expr, which then gets this statement's
            // level.
            if (target.Count > 0 && tokens[ptr].symbol == "[")
            {
                var subscript = new Factor.EList(logger);
                // A subscript list that fails to parse, or has more than one element, sends the
                // line to applyCall from its first token.
                if (!subscript.apply(tokens, ref ptr) || subscript.Count != 1)
                {
                    ptr = start;
                    return applyCall(tokens, ref ptr);
                }
                index = constantOf(subscript[0]) ?? subscript[0];
                if (index is Expr)
                    setLevel((Expr)index);
            }
            Token op = tokens[ptr];
            // Only these five operators make an assignment. A name followed by anything else is
            // read again as a call, and no name at all gives ST003.
            if (target.Count == 0 || op.attr != Token.TokenAttr.OPERATOR || (op.symbol != "=" && op.symbol != "+=" && op.symbol != "-=" && op.symbol != "*=" && op.symbol != "/="))
            {
                ptr = start;
                if (target.Count == 0)
                    return error("ST003", tokens[ptr]);
                return applyCall(tokens, ref ptr);
            }
            stmtType = StmtType.LET;
            letOperator = op.symbol;
            name = target.ToString();
            // This is the three-element shape getVariable describes. Its last element is true only
            // for a statement at level 0.
            variable = new object[] { name, index, level == 0 };
            ptr++;
            return addExpr(tokens, ref ptr) && endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// name, name(args) and dotted names such as obj.Method(args).
        /// </summary>
        private bool applyCall(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.CALL;
            if (tokens[ptr].attr != Token.TokenAttr.ID && !isWords(tokens, ptr, "Self"))
            {
                return error("ST005", tokens[ptr]);
            }
            var f = new Factor(logger);
            int lev = 0;
            // A FUNC factor is a name with an argument list; a SCALAR is a bare name such as
            // "obj.Method". Any other factor, such as a literal, gives ST001.
            if (!f.apply(tokens, ref ptr, ref lev) || (f.ftype != Factor.FactorType.FUNC && f.ftype != Factor.FactorType.SCALAR))
            {
                return error("ST001", tokens[ptr - 1]);
            }
            name = f.name.ToString();
            if (f.ftype == Factor.FactorType.FUNC)
            {
                // The arguments are copied into exprs by looking up the keys "0", "1", ... in
                // order. This relies on ParamList numbering its entries that way.
                plist = (Factor.ParamList)f.plist;
                for (int i = 0; i < plist.Count; i++)
                {
                    exprs.Add((Expr)plist[i.ToString()]);
                }
            }
            else if (tokens[ptr].symbol != ";" && !(inline && isWords(tokens, ptr, "Else")))
            {
                return error("ST001", tokens[ptr - 1]);
            }
            exprs.ForEach(setLevel);
            return endOfStatement(tokens, ref ptr);
        }

        // ---- simple statements

        private bool applyExprs(Scanner tokens, ref int ptr, StmtType type, string code)
        {
            stmtType = type;
            ptr++;
            return addExpr(tokens, ref ptr, code) && endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// A bare End stops the program. Lines after the last End of the source are data: they
        /// become $Data and are not read as statements.
        /// </summary>
        private bool applyEnd(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.END;
            ptr++;
            // Anything after End other than ';' is an error. If End is followed by a keyword, as
            // in "End If", the error is ST033 for a misplaced closer; otherwise it is ST004.
            if (tokens[ptr].symbol != ";")
            {
                return error(isCloser(tokens, ptr - 1) ? "ST033" : "ST004", tokens[ptr]);
            }
            // The text after End is kept as data. Only when End is the last statement of the
            // source file does parsing stop here.
            if (lineNo > 0)
            {
                name = tokens.ReadAfterEndString();
                // Line numbers are those of the source, before the preprocessor (file.bas~).
                string source = tokens.SourceFile.TrimEnd('~');
                string[] lines = System.IO.File.Exists(source) ? System.IO.File.ReadAllLines(source) : new string[0];
                if (name.Trim().Length > 0 && lineNo == lines.Length - name.Split('\n').Length)
                {
                    // Moves ptr to the last token, so the caller finds nothing more to read and
                    // the data lines are never parsed as statements.
                    ptr = tokens.Count - 1;
                }
            }
            // The data text, possibly empty, is handed on under key "0".
            plist.Add("0", name);
            return true;
        }

        private bool applyJump(Scanner tokens, ref int ptr, StmtType type)
        {
            stmtType = type;
            ptr++;
            // The jump target must be a line-number literal. It is stored as exprs[0], and an
            // optional "If condition" becomes exprs[1].
            if (tokens[ptr].attr != Token.TokenAttr.NUM)
            {
                return error("ST017", tokens[ptr]);
            }
            return addExpr(tokens, ref ptr) && addCondition(tokens, ref ptr) && endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// Exit / Continue, optionally naming the loop (For, Do, While) and with "If condition".
        /// </summary>
        private bool applyExit(Scanner tokens, ref int ptr, StmtType type)
        {
            stmtType = type;
            ptr++;
            // The loop word is skipped and not stored, so "Exit For" and "Exit Do" give the same
            // statement.
            if (isWords(tokens, ptr, "For") || isWords(tokens, ptr, "Do") || isWords(tokens, ptr, "While"))
            {
                ptr++;
            }
            return addCondition(tokens, ref ptr) && endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// Raise value [If condition]: the condition comes first in exprs, the value last.
        /// </summary>
        private bool applyRaise(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.RAISE;
            ptr++;
            if (!addExpr(tokens, ref ptr, "ST036") || !addCondition(tokens, ref ptr))
            {
                return false;
            }
            // "Raise v If c" reads [v, c], and the reverse makes it [c, v]. Without a condition
            // exprs is just [v], so the value is always last.
            exprs.Reverse();
            return endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// Event handler(argument): calls the handlers held by the variable.
        /// </summary>
        private bool applyEvent(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.EVENT;
            ptr++;
            if (!addName(tokens, ref ptr, "ST034"))
            {
                return false;
            }
            var args = new Factor.EList(logger);
            // Exactly one argument in parentheses is allowed; "Event h(a, b)" and "Event h" both
            // fail with ST034.
            if (tokens[ptr].symbol != "(" || !args.apply(tokens, ref ptr) || args.Count != 1)
            {
                return error("ST034", tokens[ptr]);
            }
            exprs.AddRange(args);
            exprs.ForEach(setLevel);
            return endOfStatement(tokens, ref ptr);
        }

        private bool applyImports(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.IMPORTS;
            ptr++;
            if (tokens[ptr].attr != Token.TokenAttr.ID)
            {
                return error("ST031", tokens[ptr]);
            }
            // The name is read as a full expression first. The module name is then taken from its
            // first factor.
            if (!addExpr(tokens, ref ptr))
            {
                return false;
            }
            Factor f = (Factor)exprs[0].terms[0].factors[0];
            name = f.name.ToString();
            return endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// Dim name [= value], Dim name[size], Const name = value, Shared name [= value]. The value
        /// is a constant: a number, a string, True/False, a list [..] or a hash {..} of constants.
        /// </summary>
        private bool applyDim(Scanner tokens, ref int ptr, StmtType type)
        {
            stmtType = type;
            ptr++;
            if (!addName(tokens, ref ptr, "ST005"))
            {
                return false;
            }
            // For "Dim a[10]" the size list becomes plist. The size must be a constant int, so
            // "Dim a[n]" fails with ST021.
            if (tokens[ptr].symbol == "[")
            {
                var size = new Factor.EList(logger);
                if (!size.apply(tokens, ref ptr) || size.Count != 1 || !(constantOf(size[0]) is int))
                {
                    return error("ST021", tokens[ptr - 1]);
                }
                plist = new Factor.ParamList(logger, size);
            }
            else if (tokens[ptr].symbol == "=" && tokens[ptr].attr == Token.TokenAttr.OPERATOR)
            {
                ptr++;
                if (!addExpr(tokens, ref ptr))
                {
                    return false;
                }
                // When the initializer is a constant, it is replaced by a fresh expression
                // wrapping the plain value. The global flag of that expression is true only at
                // level 0.
                object value = constantOf(exprs[0]);
                // An initializer that is not a constant is accepted only when isNothing holds. Any
                // other expression gives ST002.
                if (value == null && !isNothing(exprs[0]))
                {
                    return error("ST002", tokens[ptr - 1]);
                }
                if (value != null)
                {
                    exprs[0] = new Expr(logger, level);
                    exprs[0].wrap(value, level == 0, lineNo);
                }
            }
            else if (type == StmtType.CONST)
            {
                return error("ST022", tokens[ptr]);
            }
            return endOfStatement(tokens, ref ptr);
        }

        private bool applyEnum(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.ENUM;
            ptr++;
            if (!addName(tokens, ref ptr, "ST005"))
            {
                return false;
            }
            if (!endOfStatement(tokens, ref ptr))
            {
                return false;
            }
            // Members count up from 0, or from the last explicit value. "A; B = 5; C" gives A = 0,
            // B = 5 and C = 6.
            int next = 0;
            while (true)
            {
                // The enum body is read here token by token rather than through a Block, so blank
                // lines between members must be skipped by hand.
                while (tokens[ptr].symbol == ";" && ptr < tokens.Count - 1)
                    ptr++;
                if (isWords(tokens, ptr, "End Enum"))
                {
                    // Steps over the two words "End Enum".
                    ptr += 2;
                    return endOfStatement(tokens, ref ptr);
                }
                // A member must be an ID that is not used yet, so a repeated member name fails
                // with ST025.
                if (tokens[ptr].attr != Token.TokenAttr.ID || plist.ContainsKey(tokens[ptr].symbol))
                {
                    return error("ST025", tokens[ptr]);
                }
                string member = tokens[ptr++].symbol;
                if (tokens[ptr].symbol == "=")
                {
                    ptr++;
                    var value = new Factor(logger);
                    int lev = 0;
                    // An explicit value must be a single int literal factor; an expression such as
                    // "1 + 1" fails with ST025.
                    if (!value.apply(tokens, ref ptr, ref lev) || !(value.value is int))
                    {
                        return error("ST025", tokens[ptr - 1]);
                    }
                    next = (int)value.value;
                }
                plist.Add(member, next++);
                // Each member must end its own line.
                if (tokens[ptr].symbol != ";")
                {
                    return error("ST025", tokens[ptr]);
                }
            }
        }

        // ---- statements with bodies

        /// <summary>
        /// If c Then ... [ElseIf c Then ...] [Else ...] End If, or on one line:
        /// If c Then statement [Else statement].
        /// </summary>
        private bool applyIf(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.IF;
            ptr++;
            if (!addExpr(tokens, ref ptr) || !expect(tokens, ref ptr, "Then", "ST006"))
            {
                return false;
            }
            // Text after Then selects the one-line form. Each branch is a block holding one inline
            // statement, and that statement may stop at Else instead of ';'.
            if (tokens[ptr].symbol != ";")
            {
                if (!addInlineBlock(tokens, ref ptr))
                    return false;
                if (isWords(tokens, ptr, "Else"))
                {
                    ptr++;
                    if (!addInlineBlock(tokens, ref ptr))
                        return false;
                }
                return endOfStatement(tokens, ref ptr);
            }
            // Each pass of the loop reads one branch, up to End If, ElseIf or Else.
            while (true)
            {
                var block = newBlock();
                int found = block.apply(tokens, ref ptr, "End If", "ElseIf", "Else");
                if (found < 0)
                {
                    return found == -1 ? error("ST007", null) : false;
                }
                blocks.Add(block);
                if (found == 0)
                {
                    // Steps over "End If".
                    ptr += 2;
                    return endOfStatement(tokens, ref ptr);
                }
                // ElseIf adds a condition and Else does not. So blocks outnumbering exprs means an
                // Else was already read. For "If c Then / Else / Else", the second Else finds 2
                // blocks and 1 expression and fails with ST008.
                if (blocks.Count > exprs.Count)
                {
                    return error("ST008", tokens[ptr]);
                }
                ptr++;
                if (found == 1 && (!addExpr(tokens, ref ptr) || !expect(tokens, ref ptr, "Then", "ST006")))
                {
                    return false;
                }
                if (!endOfStatement(tokens, ref ptr))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Do ... Loop While c / Do ... Loop Until c: the condition is tested after the body.
        /// </summary>
        private bool applyDo(Scanner tokens, ref int ptr)
        {
            ptr++;
            // The statement type is only known from the word after Loop. It is therefore set after
            // the body has been read.
            if (!endOfStatement(tokens, ref ptr) || !addBlock(tokens, ref ptr, "ST012", "Loop"))
            {
                return false;
            }
            if (isWords(tokens, ptr, "While"))
                stmtType = StmtType.DO_WHILE;
            else if (isWords(tokens, ptr, "Until"))
                stmtType = StmtType.DO_UNTIL;
            else
                return error("ST013", tokens[ptr]);
            ptr++;
            return addExpr(tokens, ref ptr) && endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// For i = start To limit [Step s] ... Next [i]; start and s are constants.
        /// </summary>
        private bool applyFor(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.FOR;
            ptr++;
            if (tokens[ptr].attr != Token.TokenAttr.ID)
            {
                return error("ST005", tokens[ptr]);
            }
            // The loop variable's name is kept here. The same tokens are then read as the
            // expression "i = start".
            variable = tokens[ptr].symbol;
            if (!addExpr(tokens, ref ptr))
            {
                return false;
            }
            Term first = exprs[0].terms[0];
            // "For i = 1 To 10" parses its head as one term with two factors joined by EQ. "For i
            // To 10" fails this test with ST003.
            if (first.factors.Count != 2 || first.operators[0] != Term.Operator.EQ)
            {
                return error("ST003", tokens[ptr]);
            }
            if (!expect(tokens, ref ptr, "To", "ST009") || !addExpr(tokens, ref ptr))
            {
                return false;
            }
            if (isWords(tokens, ptr, "Step"))
            {
                ptr++;
                if (!addExpr(tokens, ref ptr))
                    return false;
            }
            if (!endOfStatement(tokens, ref ptr) || !addBlock(tokens, ref ptr, "ST010", "Next"))
            {
                return false;
            }
            // "Next" may repeat the loop variable. Any other name after it is rejected by
            // endOfStatement with ST004.
            if (tokens[ptr].symbol == (string)variable)
            {
                ptr++;
            }
            return endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// For Each x In collection ... Next [x]; the collection is a name (list, array, hash...),
        /// a range such as 1 .. 10, or a function call.
        /// </summary>
        private bool applyForEach(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.FOREACH;
            // Steps over both "For" and "Each".
            ptr += 2;
            if (tokens[ptr].attr != Token.TokenAttr.ID)
            {
                return error("ST005", tokens[ptr]);
            }
            string loopVariable = tokens[ptr].symbol;
            // The loop variable becomes exprs[0] and the collection exprs[1].
            if (!addExpr(tokens, ref ptr) || !expect(tokens, ref ptr, "In", "ST011") || !addExpr(tokens, ref ptr))
            {
                return false;
            }
            // A collection that is not a function call is wrapped again as a bare factor. The new
            // expression carries this statement's level and the global flag.
            Factor collection = (Factor)exprs[1].terms[0].factors[0];
            if (collection.ftype != Factor.FactorType.FUNC)
            {
                exprs[1] = new Expr(logger, level);
                exprs[1].wrap(collection, level == 0, lineNo);
            }
            if (!endOfStatement(tokens, ref ptr) || !addBlock(tokens, ref ptr, "ST010", "Next"))
            {
                return false;
            }
            if (tokens[ptr].symbol == loopVariable)
            {
                ptr++;
            }
            return endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// Select [Case] x / Case value ... / Case Else ... / End Select.
        /// </summary>
        private bool applySelect(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.SELECT;
            ptr++;
            // Both "Select x" and "Select Case x" are accepted.
            if (isWords(tokens, ptr, "Case"))
            {
                ptr++;
            }
            if (!addExpr(tokens, ref ptr) || !endOfStatement(tokens, ref ptr))
            {
                return false;
            }
            while (tokens[ptr].symbol == ";" && ptr < tokens.Count - 1)
            {
                ptr++;
            }
            // The first line of the body must be a Case. "End Select" right after the subject
            // gives ST016, and anything else gives ST014.
            if (!isWords(tokens, ptr, "Case"))
            {
                return isWords(tokens, ptr, "End Select") ? error("ST016", tokens[ptr]) : error("ST014", null);
            }
            while (!isWords(tokens, ptr, "End Select"))
            {
                // The subject and one value per Case keep exprs one ahead of blocks. Case Else
                // adds a block but no value, so after it the counts are equal, and any further
                // Case fails with ST014.
                if (blocks.Count == exprs.Count)
                {
                    return error("ST014", null);
                }
                // Steps over "Case".
                ptr++;
                if (isWords(tokens, ptr, "Else"))
                {
                    ptr++;
                }
                else if (!addExpr(tokens, ref ptr))
                {
                    return false;
                }
                if (!endOfStatement(tokens, ref ptr))
                {
                    return false;
                }
                var block = newBlock();
                // Each Case body runs to the next Case or to End Select, which the next loop test
                // looks at.
                int found = block.apply(tokens, ref ptr, "End Select", "Case");
                if (found < 0)
                {
                    return found == -1 ? error("ST014", null) : false;
                }
                blocks.Add(block);
            }
            ptr += 2;
            return endOfStatement(tokens, ref ptr);
        }

        /// <summary>
        /// [Shared|Private] Sub name[(p1, p2 = default)] ... End Sub, and the same for Function.
        /// In a Class they are methods (Sub New is the constructor), in a Module shared methods.
        /// </summary>
        private bool applySub(Scanner tokens, ref int ptr)
        {
            bool function = isWords(tokens, ptr, "Function");
            // A Sub or Function cannot be declared inside the body of another procedure; that
            // gives ST020.
            if (parent == StmtType.SUB || parent == StmtType.FUNCTION || parent == StmtType.METHOD_S ||
                parent == StmtType.METHOD_F || parent == StmtType.CONSTRUCTOR)
            {
                return error("ST020", tokens[ptr]);
            }
            ptr++;
            // "New" is a keyword, so it has to be let through by word to name a constructor.
            if (tokens[ptr].attr != Token.TokenAttr.ID && !isWords(tokens, ptr, "New"))
            {
                return error("ST005", tokens[ptr]);
            }
            name = tokens[ptr++].symbol;
            if (parent == StmtType.CLASS)
            {
                // A Sub named New (in any case) inside a Class becomes the constructor.
                stmtType = name.ToLower() == "new" ? StmtType.CONSTRUCTOR : (function ? StmtType.METHOD_F : StmtType.METHOD_S);
            }
            else if (parent == StmtType.MODULE)
            {
                stmtType = function ? StmtType.METHOD_F : StmtType.METHOD_S;
                sHared = true;
            }
            else
            {
                stmtType = function ? StmtType.FUNCTION : StmtType.SUB;
            }
            if (tokens[ptr].symbol == "(")
            {
                var parameters = new Factor.EList(logger);
                ptr++;
                // Each parameter must start with an ID and form one term, such as "x" or "x = 5"
                // for a default value. A separator other than ',' or ')' gives ST019.
                while (tokens[ptr].symbol != ")")
                {
                    var p = new Expr(logger);
                    if (tokens[ptr].attr != Token.TokenAttr.ID || !p.apply(tokens, ref ptr) || p.terms.Count != 1)
                    {
                        return error("ST019", tokens[ptr]);
                    }
                    parameters.Add(p);
                    if (tokens[ptr].symbol == ",")
                        ptr++;
                    else if (tokens[ptr].symbol != ")")
                        return error("ST019", tokens[ptr]);
                }
                ptr++;
                plist = new Factor.ParamList(logger, parameters);
            }
            if (!endOfStatement(tokens, ref ptr))
            {
                return false;
            }
            return addBlock(tokens, ref ptr, "ST018", function ? "End Function" : "End Sub");
        }

        /// <summary>
        /// Class name [(BaseClass)] ... End Class, Module name ... End Module. Their bodies hold
        /// declarations only.
        /// </summary>
        private bool applyClass(Scanner tokens, ref int ptr)
        {
            bool isClass = isWords(tokens, ptr, "Class");
            stmtType = isClass ? StmtType.CLASS : StmtType.MODULE;
            ptr++;
            if (!addName(tokens, ref ptr, "ST005"))
            {
                return false;
            }
            if (isClass && tokens[ptr].symbol == "(")
            {
                // The base class must be written as exactly "(Name)" right after the class name.
                if (tokens[ptr + 1].attr != Token.TokenAttr.ID || tokens[ptr + 2].symbol != ")")
                {
                    return error("ST005", tokens[ptr + 1]);
                }
                baseClassName = tokens[ptr + 1].symbol;
                ptr += 3;
            }
            if (!endOfStatement(tokens, ref ptr) || !addBlock(tokens, ref ptr, isClass ? "ST023" : "ST024", isClass ? "End Class" : "End Module"))
            {
                return false;
            }
            // Only declarations may appear in a Class or Module body. A Print inside a Class, for
            // example, logs ST032 with "PRINT" and the whole Class fails.
            foreach (Statement member in blocks[0])
            {
                switch (member.stmtType)
                {
                    case StmtType.NOP:
                    case StmtType.DIM:
                    case StmtType.CONST:
                    case StmtType.SHARED:
                    case StmtType.METHOD_S:
                    case StmtType.METHOD_F:
                    case StmtType.CONSTRUCTOR:
                    case StmtType.ENUM:
                        break;
                    default:
                        logger.error(member.lineNo, StageName, "ST032", member.stmtType.ToString());
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Try ... Catch ... [Finally ...] End Try, or Try ... Finally ... End Try. The error
        /// caught is in $e.
        /// </summary>
        private bool applyTry(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.TRY;
            ptr++;
            if (!endOfStatement(tokens, ref ptr))
            {
                return false;
            }
            // Labels the next block read. The Try body itself keeps null, and later blocks get
            // "CATCH" or "FINALLY".
            string info = null;
            while (true)
            {
                var block = newBlock();
                int found = block.apply(tokens, ref ptr, "End Try", "Catch", "Finally");
                if (found < 0)
                {
                    return found == -1 ? error("ST026", null) : false;
                }
                block.info = info;
                blocks.Add(block);
                if (found == 0)
                {
                    // "End Try" right after the Try body, with no Catch or Finally, gives ST027.
                    if (blocks.Count < 2)
                        return error("ST027", null);
                    ptr += 2;
                    return endOfStatement(tokens, ref ptr);
                }
                // Catch comes right after the body of Try, Finally last.
                if ((found == 1 && blocks.Count != 1) || info == "FINALLY")
                {
                    // "Try / Catch / Catch" fails here because the second Catch finds 2 blocks. A
                    // Catch after Finally fails because info is already "FINALLY".
                    return error("ST008", tokens[ptr]);
                }
                info = found == 1 ? "CATCH" : "FINALLY";
                ptr++;
                if (!endOfStatement(tokens, ref ptr))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Using name = value ... End Using; Close is called on name at the end.
        /// </summary>
        private bool applyUsing(Scanner tokens, ref int ptr)
        {
            stmtType = StmtType.USING;
            ptr++;
            // The statement must begin "Using name =". The name is then stored in the same shape
            // as a scalar assignment target.
            if (tokens[ptr].attr != Token.TokenAttr.ID || tokens[ptr + 1].symbol != "=")
            {
                return error("ST037", tokens[ptr]);
            }
            variable = new object[] { tokens[ptr].symbol, -1, level == 0 };
            ptr += 2;
            return addExpr(tokens, ref ptr) && endOfStatement(tokens, ref ptr) && addBlock(tokens, ref ptr, "ST028", "End Using");
        }

        // ---- helpers

        /// <summary>
        /// True when the tokens at ptr are these keywords, e.g. "End If" ("End" alone must end the
        /// line; "}" is matched as a delimiter).
        /// </summary>
        public static bool isWords(Scanner tokens, int ptr, string words)
        {
            // A phrase such as "End If" is matched against that many tokens, starting at ptr.
            string[] w = words.Split(' ');
            for (int i = 0; i < w.Length; i++)
            {
                if (ptr + i >= tokens.Count)
                    return false;
                Token t = tokens[ptr + i];
                // Every token must be a keyword equal to its word, ignoring case. "}" is the only
                // delimiter accepted in its place.
                if ((t.attr != Token.TokenAttr.KEYWORD && t.symbol != "}") || !t.symbol.Equals(w[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // "End" alone matches only when ';' follows, so "End If" never counts as a bare End.
            return words != "End" || tokens[ptr + 1].symbol == ";";
        }

        /// <summary>
        /// True for the words that close or split a body: End X, Else, ElseIf, Next, Loop, Case,
        /// Catch, Finally and "}".
        /// </summary>
        public static bool isCloser(Scanner tokens, int ptr)
        {
            foreach (string w in new string[] { "Else", "ElseIf", "Next", "Loop", "Case", "Catch", "Finally", "}" })
            {
                if (isWords(tokens, ptr, w))
                    return true;
            }
            // Besides the words listed above, "End" followed by any keyword also closes a body, as
            // in "End While" or "End Class". A bare End does not.
            return isWords(tokens, ptr, "End") == false && ptr + 1 < tokens.Count &&
                tokens[ptr].symbol.Equals("End", StringComparison.OrdinalIgnoreCase) && tokens[ptr + 1].attr == Token.TokenAttr.KEYWORD;
        }

        /// <summary>
        /// The name after the statement's keyword.
        /// </summary>
        private bool addName(Scanner tokens, ref int ptr, string code)
        {
            // The name must be a plain ID. Keywords and literals give the code passed in by the
            // caller.
            if (tokens[ptr].attr != Token.TokenAttr.ID)
            {
                return error(code, tokens[ptr]);
            }
            name = tokens[ptr++].symbol;
            return true;
        }

        private Block newBlock()
        {
            // Select and Synchronized open no scope of their own: their bodies stay at their level.
            int lev = (stmtType == StmtType.SELECT || stmtType == StmtType.SYNCHRONIZED) ? level - 1 : level;
            // The body's statements are created at lev + 1, so the bodies of Select and
            // Synchronized sit at the same level as the statement itself.
            return new Block(logger, stmtType, parentName, lev, plist, name);
        }

        /// <summary>
        /// Reads a body up to its closer and steps over the closer.
        /// </summary>
        private bool addBlock(Scanner tokens, ref int ptr, string code, string closer)
        {
            var block = newBlock();
            int found = block.apply(tokens, ref ptr, closer);
            if (found < 0)
            {
                // -1 means the closer was never found, logged here with this statement's code. -2
                // means a nested statement already logged its own error.
                return found == -1 ? error(code, null) : false;
            }
            blocks.Add(block);
            // Steps over every word of the closer, for example two for "End While".
            ptr += closer.Split(' ').Length;
            return true;
        }

        /// <summary>
        /// The one-line form of If: one statement ending at the line end or at Else.
        /// </summary>
        private bool addInlineBlock(Scanner tokens, ref int ptr)
        {
            var block = newBlock();
            // The inline statement's parent is this If. Its inline flag lets it end at Else as
            // well as at ';'.
            var stmt = new Statement(logger, level + 1, StmtType.NOP, stmtType, parentName);
            stmt.inline = true;
            if (!stmt.apply(tokens, ref ptr))
            {
                return false;
            }
            block.Add(stmt);
            blocks.Add(block);
            return true;
        }

        private bool addExpr(Scanner tokens, ref int ptr, string code = "ST002")
        {
            // An empty expression, such as "Print" alone on a line or one followed by a closer,
            // fails with the caller's code.
            if (tokens[ptr].symbol == ";" || isCloser(tokens, ptr))
            {
                return error(code, tokens[ptr]);
            }
            var e = new Expr(logger);
            if (!e.apply(tokens, ref ptr))
            {
                return false;
            }
            setLevel(e);
            exprs.Add(e);
            return true;
        }

        /// <summary>
        /// The optional "If condition" at the end of Goto, Gosub, Exit, Continue and Raise.
        /// </summary>
        private bool addCondition(Scanner tokens, ref int ptr)
        {
            // The condition is optional, so its absence counts as success. When present it is
            // appended to exprs.
            if (!isWords(tokens, ptr, "If"))
            {
                return true;
            }
            ptr++;
            return addExpr(tokens, ref ptr);
        }

        private bool expect(Scanner tokens, ref int ptr, string word, string code)
        {
            if (!isWords(tokens, ptr, word))
            {
                return error(code, tokens[ptr]);
            }
            ptr++;
            return true;
        }

        private bool endOfStatement(Scanner tokens, ref int ptr)
        {
            // A statement normally ends at ';'. In the one-line If form it may also end just
            // before Else.
            if (tokens[ptr].symbol == ";" || (inline && isWords(tokens, ptr, "Else")))
            {
                return true;
            }
            return error("ST004", tokens[ptr]);
        }

        /// <summary>
        /// Factors at level 0 are read as globals, deeper ones as locals; this also reaches
        /// the expressions in parentheses.
        /// </summary>
        private void setLevel(Expr e)
        {
            // Sets the level of this expression and then recurses into every parenthesised
            // sub-expression, so "(a + (b))" reaches b as well.
            e.setLevel(level);
            foreach (Term t in e.terms)
            {
                foreach (Factor f in t.factors)
                {
                    if (f.ftype == Factor.FactorType.EXPR)
                        setLevel((Expr)f.value);
                }
            }
        }

        /// <summary>
        /// The value of an expression that is one constant: a number, a string, True/False, or a
        /// list or hash literal of constants. Otherwise null.
        /// </summary>
        private object constantOf(Expr e)
        {
            // Only an expression made of one term with one factor can be a constant.
            if (e.terms.Count != 1 || e.terms[0].factors.Count != 1)
                return null;
            Factor f = (Factor)e.terms[0].factors[0];
            // A CONST factor counts only if its value is not itself an Expr.
            if (f.ftype == Factor.FactorType.CONST && !(f.value is Expr))
                return f.value;
            if (f.ftype == Factor.FactorType.LIST && f.value != null)
            {
                var list = new List<object>();
                // A list literal is converted item by item. An item that is not a constant becomes
                // null inside the list rather than making the whole result null.
                foreach (Expr item in (Factor.EList)f.value)
                    list.Add(constantOf(item));
                return list;
            }
            if (f.ftype == Factor.FactorType.HASH && f.value is Factor.ParamList)
            {
                var items = (Factor.ParamList)f.value;
                // An empty hash literal gives a new empty dictionary. Otherwise the result is the
                // constant value of the expression stored under key "0".
                return items.Count == 0 ? new Dictionary<object, object>() : constantOf((Expr)items["0"]);
            }
            if (f.ftype == Factor.FactorType.HASH && f.value is Dictionary<object, object>)
                return f.value;
            return null;
        }

        private bool isNothing(Expr e)
        {
            // True when the expression is one CONST factor. applyDim tests this only after
            // constantOf returned null, so there it marks a CONST factor whose value is an Expr.
            return e.terms.Count == 1 && e.terms[0].factors.Count == 1 && ((Factor)e.terms[0].factors[0]).ftype == Factor.FactorType.CONST;
        }

        private bool error(string code, Token t)
        {
            // With no token, the error is logged at this statement's own line with an empty
            // symbol.
            logger.error(t == null ? lineNo : t.lineNo, StageName, code, t == null ? "" : t.symbol);
            return false;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("\nStatement: {0}; line={1}; level={2}", stmtType, lineNo, level));
            if (label > 0)
                sb.Append("; label=" + label);
            if (name != "")
                sb.Append("; name=" + name.Replace("\n", "\\n"));
            if (letOperator != "")
                sb.Append("; operator=" + letOperator);
            if (variable != null)
                sb.Append("; variable=" + (variable is object[] ? ((object[])variable)[0] : variable));
            if (sHared)
                sb.Append("; Shared");
            if (pRivate)
                sb.Append("; Private");
            foreach (Expr e in exprs)
                sb.Append(e);
            // The plist of a CALL is left out because its arguments are already printed through
            // exprs.
            if (plist.Count > 0 && stmtType != StmtType.CALL)
                sb.Append("\n plist=" + plist);
            foreach (Block b in blocks)
                sb.Append(b.ToString().Replace("\n", "\n  "));
            return sb.ToString();
        }
    }
}
