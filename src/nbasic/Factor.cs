/*
 * Parses one operand of an expression from the token stream into a Factor. An operand can be a
 * constant, a dotted name, an array item, a call, a grouped expression, a range, a list, a hash, a
 * shell command or an anonymous sub or function. Factor.apply inspects the token at ip and hands
 * off to the nested parsers Name, EList, ParamList, KVPair and Range. These all take the scanner
 * plus a ref index ip and advance it past what they consume. A parser that fails returns false,
 * and apply records this as FactorType.ERROR, in most branches still moving ip forward. The wrap
 * methods build factors without parsing, and invert negates one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace nbasic
{
    /// <summary>
    /// Marked Serializable, like its nested types, so parsed factors can be written out with the
    /// rest of a program; the NonSerialized logger fields are skipped and come back null.
    /// </summary>
    [Serializable]
    public class Factor
    {
        /// <summary>
        /// Kind of operand, set by apply or a wrap method; apply returns false exactly when it
        /// leaves ERROR here.
        /// </summary>
        public enum FactorType { CONST, SCALAR, ARRAY, LIST, HASH, FUNC, EXPR, RANGE, ENUM, CONSTRUCTOR, SHELL, ANONYMOUS_F, ANONYMOUS_S, UNKNOWN,ERROR };

        /// <summary>
        /// Dotted name such as a.b.c, held as its parts in source order; the last part is the name
        /// itself and the rest qualify it.
        /// </summary>
        [Serializable]
	    public class Name : List<string>
        {
            [NonSerialized]
            private LogClass logger;
            /// <summary>
            /// Starts false; anonymous sub and function factors copy their own global flag into it.
            /// </summary>
            public bool global;
            public Name(LogClass log)
            {
                logger = log;
                global = false;
            }
            /// <summary>
            /// Collects ID tokens joined by "." and leaves ip on the first token after the last
            /// part; a leading Self keyword is stepped over first. It returns true on every path,
            /// so the list can end up empty when ip is not on an ID.
            /// </summary>
            public bool apply(Scanner tokens, ref int ip)
            {
                Clear();
                if (tokens[ip].attr == Token.TokenAttr.KEYWORD && tokens[ip].symbol.ToUpper().Equals("SELF") )
                {
                    ip++;
                    // For Self.count the member token is rewritten in the scanner itself, so the
                    // name holds the single part "@count" and any later reader of that token sees
                    // the prefixed spelling.
                    if (tokens[ip].symbol.Equals(".") && tokens[ip+1].attr == Token.TokenAttr.ID)
                    {
                        ip++;
                        tokens[ip].symbol = "@" + tokens[ip].symbol.TrimStart('@'); // a statement may read it twice
                    }
                }
                // The keyword New also counts as a name part and is stored with its original
                // spelling.
                while (tokens[ip].attr == Token.TokenAttr.ID
                      || (tokens[ip].attr == Token.TokenAttr.KEYWORD && tokens[ip].symbol.ToLower().Equals("new"))
                    )
                {
                    base.Add(tokens[ip].symbol);
                    ip++;
                    // A "." continues the name and is consumed; any other token ends it with ip
                    // left on that token.
                    if ( (tokens[ip].symbol == "."))
                    {
                        ip++;
                    }
                    else
                    {
                        break;
                    }
                }
                
                return true;
            }
            /// <summary>
            /// Last part, or empty for an empty name: a.b.c gives c.
            /// </summary>
            public string name 
            {
                get 
                {
                    if (this.Count == 0) return "";
                    return this[this.Count-1];
                }
            }
            /// <summary>
            /// Everything before the last part, e.g. a.b.c is joined to "a.b.c", the last "." is
            /// found at index 3, and the substring "a.b" is returned; a single part gives empty.
            /// </summary>
            public string outerNames
            {
                get
                {
                    if (this.Count <= 1) return "";
                    var s = string.Join(".", this);
                    var n = s.LastIndexOf('.');
                    s = s.Substring(0, n);
                    return s;
                }
            }
            public override string ToString()
            {
                return string.Join(".", this);
            }

            /// <summary>
            /// Appends the split parts to what is already held without clearing, so "x.y" on an
            /// empty Name gives the parts x and y.
            /// </summary>
            public void wrap(string name)
            {
                var s = name.Split('.');
                this.AddRange(s);
            }
        }
        /// <summary>
        /// Comma-separated expressions, parsed from [..], from (..), or as an unbracketed run that
        /// ends at the first token after an item that is not a comma.
        /// </summary>
        [Serializable]
        public class EList : List<Expr>
        {
            [NonSerialized]
            private LogClass logger;
            /// <summary>
            /// When true, a comma that directly follows ")" is not consumed: the list ends there
            /// and the comma is left for an enclosing list. Factor sets this through ParamList from
            /// IsFuncNest.
            /// </summary>
            private bool nest;
            public EList(LogClass log, bool nest = false)
            {
                logger = log;
                this.nest = nest;
            }
            /// <summary>
            /// The opening token decides the terminator, then a state machine runs: state 1 parses
            /// one item, state 2 looks for a comma, and the default state checks the terminator.
            /// With no opening bracket the terminator stays empty and the list ends at the first
            /// non-comma, with ip left on it.
            /// </summary>
            public bool apply(Scanner tokens, ref int ip)
            {
                // [x, x, x,...]
                // or
                // (x, x, x, ...)
                this.Clear();
                string terminator = "";
                if (tokens[ip].symbol.Equals("["))
                {
                    terminator = "]";
                    ip++;
                    // Empty [] gives an empty list with ip past "]".
                    if (tokens[ip].symbol.Equals("]"))
                    {
                        ip++;
                        return true;
                    }
                }
                else if (tokens[ip].symbol.Equals("}"))
                {
                    // A "}" at ip counts as an empty list and is consumed.
                    terminator = "}";
                    ip++;
                    return true;
                }
                else if (tokens[ip].symbol.Equals("(") && !tokens[ip-1].symbol.Equals("("))
                {
                    // This branch runs only for a "(" that does not itself follow "("; in "((" the
                    // inner bracket is left to the item parser as a grouped expression.
                    terminator = ")";
                    ip++;
                    if (tokens[ip].symbol.Equals(")"))
                    {
                        ip++;
                        return true;
                    }
                } // => this is fix complex expression like : (a+b)*c+(d/e)
                else if (tokens[ip].symbol.Equals(")"))
                {
                    // A ")" at ip ends the list at once, empty, and is consumed.
                    ip++;
                    return true;
                }
                int state = 1;
                while (true)
                {
                    switch (state)
                    {
                        case 1:
                            {
                                // Shortcut for name[number] items followed by ",": builds an array-item
                                // expression directly and skips four tokens (name, "[", number, "]").
                                if (tokens[ip].attr == Token.TokenAttr.ID && tokens[ip + 1].symbol.Equals("[") && tokens[ip + 2].attr == Token.TokenAttr.NUM && tokens[ip + 3].symbol.Equals("]") && tokens[ip + 4].symbol.Equals(","))
                                {
                                    var ex = new Expr(logger, 1, true);
                                    // The subscript is parsed here as an int, so x[2] becomes an
                                    // array item with the constant index 2. Skipping four tokens
                                    // leaves ip on the comma for state 2.
                                    int subscript = int.Parse(tokens[ip + 2].symbol);
                                    ex.wrapArrayItem(tokens[ip].symbol, subscript, false, tokens[ip].lineNo);
                                    this.Add(ex);
                                    ip += 4;
                                    state = 2;
                                }
                                else
                                {
                                    var ex = new Expr(logger, 1, true);
                                    // Expr.apply parses one item and moves ip past it.
                                    if (ex.apply(tokens, ref ip))
                                    {
                                        this.Add(ex);
                                        // If the item parser stepped past this list's own
                                        // terminator, ip is moved back onto it so the default
                                        // state can match and consume it. With an empty terminator
                                        // this step never runs.
                                        if (tokens[ip - 1].symbol.Equals(terminator) && tokens[ip-1].symbol != "") ip--;
                                        state = 2;
                                    }
                                    else return false;
                                }
                            }
                            break;
                        case 2:
                            // Semicolons are skipped only inside a bracketed list; running off the
                            // end of the tokens fails the parse.
                            if (terminator != "")
                            {
                                // skip ;;; ;;;; 
                                while (tokens[ip].symbol.Equals(";"))
                                {
                                    ip++;
                                    if (ip >= tokens.Count)
                                    {
                                        return false;
                                    }
                                }
                            }
                            if (tokens[ip].symbol.Equals(","))
                            {
                                // Nested mode leaves a comma after ")" unconsumed and ends the
                                // list, so the comma stays available to the enclosing argument
                                // list.
                                if (nest && tokens[ip-1].symbol.Equals(")"))
                                {
                                    state = 3;
                                }
                                else
                                {
                                    state = 1;
                                    ip++;
                                }
                            }
                            else
                            {
                                state = 3;
                            }
                            break;
                        default:
                            // An unbracketed list succeeds with ip on the token that ended it; a
                            // bracketed one must find its terminator there, which is then
                            // consumed.
                            if (terminator.Length == 0) return true;
                            if (terminator.Length > 0 && tokens[ip].symbol.Equals(terminator))
                            {
                                ip++;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                    }
                }
            }

            /// <summary>
            /// Keys items by their position as strings: [a, b] becomes {"0": a, "1": b}, the form
            /// Factor keeps array subscripts in.
            /// </summary>
            public Dictionary<string, object> convertList()
            {
                var dictionary = new Dictionary<string, object>();
                int i=0;
                foreach (var each in this)
                {
                    dictionary.Add(""+i, each);
                    i++;
                }
                return dictionary;
            }
            /// <summary>
            /// Same result as convertList.
            /// </summary>
            public Dictionary<string, object> toDictionary()
            {
                return this.convertList();
            }
        }
        /// <summary>
        /// Arguments or parameters, keyed by name for x:1 pairs or by position "0", "1", ... for
        /// plain lists; Factor also uses it for hash literals in braces and for anonymous parameter
        /// lists.
        /// </summary>
        [Serializable]
	    public class ParamList : Dictionary<string, object>
        {
            [NonSerialized]
            private LogClass logger;
            /// <summary>
            /// Handed to the EList that parses positional entries.
            /// </summary>
            private bool nest;
            public ParamList(LogClass log, bool nest = false)
            {
                logger = log;
                this.nest = nest;
            }
            // Used when a saved IL file (-save) is loaded.
            protected ParamList(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
            {
            }
            /// <summary>
            /// Wraps an already parsed EList with positional keys, giving the same shape apply
            /// produces for (x, y).
            /// </summary>
            public ParamList(LogClass log, EList el)
            {
                logger = log;
                int i = 0;
                foreach (var p in el)
                {
                    this.Add("" + i, p);
                    i++;
                }
            }
            /// <summary>
            /// Succeeds and stays empty when ip is on neither "(" nor "{". Otherwise the opening
            /// bracket is consumed. If a name followed by ":" comes next, KVPair reads the whole
            /// list; otherwise an EList reads positional items.
            /// </summary>
            public bool apply(Scanner tokens, ref int ip)
            {
                // (x:1, y:2, ...)
                // {x:1, y:2, ...}
                // or
                // (x, x, x, ...)
                // {x, x, x, ...}
                this.Clear();
                if (tokens[ip].symbol.Equals("(") || tokens[ip].symbol.Equals("{"))
                {
                    ip++;
                    // Only the first entry is checked, so a list that begins with a plain value is
                    // read as positional throughout.
                    if (tokens[ip].attr == Token.TokenAttr.ID && tokens[ip+1].symbol.Equals(":"))
                    {
                        // (x:1, y:2, ...)
                        // {x:1, y:2, ...}
                        var kvp = new KVPair(logger);
                        // KVPair succeeds only when it stops on a closing ")", which is skipped
                        // below.
                        if ( kvp.apply(tokens, ref ip) )
                        {
                            foreach (var key in kvp.Keys)
                            {
                                this.Add(key, kvp[key]);
                            }
                        }
                        else
                        {
                            return false;
                        }
                        ip++; // skip ')'
                    }
                    else
                    {
                        // (x, x, x, ...)
                        // {x, x, x, ...}
                        var x = new EList(logger, nest);
                        // A list literal as the first argument: EList opens on "(" so the "[" stays an item.
                        if (tokens[ip].symbol.Equals("[") && tokens[ip - 1].symbol.Equals("(")) ip--;
                        if (x.apply(tokens, ref ip))
                        {
                            // Entries are copied only if the EList stopped just after ")", "}",
                            // "]" or Then; otherwise apply still returns true but the ParamList
                            // stays empty.
                            if (tokens[ip - 1].symbol.Equals(")") || tokens[ip - 1].symbol.Equals("}") || tokens[ip - 1].symbol.Equals("]") || tokens[ip-1].symbol.ToUpper().Equals("THEN"))
                            {
                                int i = 0;
                                foreach (var p in x)
                                {
                                    // Keys are "0", "1", ... in source order, the same as in the
                                    // EList constructor.
                                    this.Add("" + i, p);
                                    i++;
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// Returns the bare name of argument n when that argument is a single factor, meaning
            /// one term holding one factor, e.g. the x of f(x); otherwise it returns empty. The key
            /// is read with the indexer, so a missing argument throws KeyNotFoundException.
            /// </summary>
            public string getItem(int n)
            {
                string r = "";
                var e = (Expr)this["" + n];
                if ( e.terms.Count == 1 && e.terms[0].factors.Count == 1)
                {
                    r = ((Factor)e.terms[0].factors[0]).name.ToString();
                }
                return r;
            }
            /// <summary>
            /// Prints only the values, comma-separated inside braces in the order EachValue visits
            /// them; null values print as null and an empty list as {}.
            /// </summary>
            public override string ToString()
            {
                if (this.Count == 0) return "{}";
                var sb = new StringBuilder("{");
                int i = 0;
                this.EachValue((v) =>
                {
                    if (v == null) sb.Append("null");
                    else sb.Append(v.ToString());
                    i++;
                    if (i < this.Count)
                    {
                        sb.Append(",");
                    }
                });
                sb.Append("}");
                return sb.ToString();
            }

        }
        /// <summary>
        /// Name-to-expression pairs for named lists such as (x:1, y:2).
        /// </summary>
        [Serializable]
	    public class KVPair : Dictionary<string, object>
        {
            private LogClass logger;
            public KVPair(LogClass log)
            {
                logger = log;
            }
            /// <summary>
            /// Parses name:expr pairs separated by commas until a token that is not a symbol, then
            /// requires a closing ")" and leaves ip on it. A duplicate key throws from Dictionary.Add.
            /// </summary>
            public bool apply(Scanner tokens, ref int ip)
            {
                this.Clear();
                bool result = true;
                // States: 1 reads the name, 2 the ":", 3 the value expression, 4 a comma; a
                // negative state stops the loop.
                int state = 1;
                string symbol = "";
                while (state > 0)
                {
                    switch (state)
                    {
                        case 1:
                            // A non-ID here stops the loop without marking failure, leaving the
                            // closing ")" check to decide the result.
                            if (tokens[ip].attr != Token.TokenAttr.ID)
                            {
                                state = -1;
                                break;
                            }
                            symbol = tokens[ip].symbol;
                            ip++;
                            state = 2;
                            break;
                        case 2:
                            if (tokens[ip].symbol.Equals(":"))
                            {
                                state = 3;
                                ip++;
                            }
                            else
                            {
                                result = false;
                                state = -1;
                            }
                            break;
                        case 3:
                            var expr = new Expr(logger, 1, false);
                            if (expr.apply(tokens, ref ip))
                            {
                                this.Add(symbol, expr);
                                state = 4;
                                ip++;
                            }
                            else
                            {
                                result = false;
                                state = -1;
                            }
                            break;
                        case 4:
                            if (tokens[ip].symbol.Equals(","))
                            {
                                state = 1;
                                ip++;
                            }
                            else
                            {
                                result = false;
                                state = -1;
                            }
                            break;
                    }
                }
                if (!tokens[ip].symbol.Equals(")")) result = false;
                return result;
            }
        }
        /// <summary>
        /// Integer range written start..end, with optional parentheses: (1..10) gives start 1 and
        /// end 10.
        /// </summary>
        [Serializable]
        public class Range
        {
            [NonSerialized]
            private LogClass logger;
            public int start;
            public int end;
            public Range(LogClass log)
            {
                logger = log;
                start = end = 0;
            }
            /// <summary>
            /// Reads NUM, "..", NUM in order and consumes a ")" found directly after the end
            /// number. Bounds go through int.Parse, so a number outside Int32 range throws
            /// OverflowException. On failure ip is left wherever parsing stopped.
            /// </summary>
            public bool apply(Scanner tokens, ref int ip)
            {
                bool result = true;
                int state = 1;
                // The optional "(" is consumed before anything is checked, even if the range then
                // fails.
                if (tokens[ip].symbol.Equals("(")) ip++;
                while (state > 0)
                {
                    switch (state)
                    {
                        case 1:
                            if (tokens[ip].attr == Token.TokenAttr.NUM)
                            {
                                start = int.Parse(tokens[ip].symbol);
                                state = 2;
                                ip++;
                            }
                            else
                            {
                                state = -1;
                                result = false;
                            }
                            break;
                        case 2:
                            if (tokens[ip].symbol.Equals(".."))
                            {
                                state = 3;
                                ip++;
                            }
                            else
                            {
                                state = -1;
                                result = false;
                            }
                            break;
                        case 3:
                            if (tokens[ip].attr == Token.TokenAttr.NUM)
                            {
                                end = int.Parse(tokens[ip].symbol);
                                ip++;
                                if (tokens[ip].symbol.Equals(")")) ip++;
                            }
                            else
                            {
                                result = false;
                            }
                            state = -1;
                            break;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Set by apply or a wrap method; decides how value, name and plist are read.
        /// </summary>
        public FactorType ftype;
        /// <summary>
        /// Runtime type of the value; only the wrap methods set it, and apply leaves it null.
        /// </summary>
        public Type type;

        /// <summary>
        /// Payload by ftype: the constant itself, a Range, an EList for LIST, a ParamList or a
        /// key/value dictionary for HASH, an Expr for EXPR, a ShellClass for SHELL, or a
        /// FunctionClass for anonymous subs and functions.
        /// </summary>
        public object value;
        /// <summary>
        /// Set for SCALAR, ARRAY and FUNC factors, and holds the generated GUID name for anonymous
        /// ones.
        /// </summary>
        public Name name;
		/// <summary>
		/// Anonymous subs and functions also keep their ParamList here.
		/// </summary>
		public Dictionary<string, object> plist;
		/*
		 * 
		 * Type          |      plist
		 * ---------------------------------
		 * Array         |  Exprs (array subscripts) -  dictionary
		 * Enum          |  Expr (prefix spelling) -  dictionary
		 * Constructor   |  ParamList - dictionary
		 * Function      |  StringList - strings
		 * 
		 */
        public bool global;
        /// <summary>
        /// readOnly and shared are set only by the five-argument wrap; apply leaves both false.
        /// </summary>
        public bool readOnly;
        public bool shared;
        /// <summary>
        /// Only the wrap methods set it; apply leaves it 0.
        /// </summary>
        public int lineNo;

        [NonSerialized]
        private LogClass logger;

        /// <summary>
        /// Level 0 makes the factor global, and any deeper level makes it local.
        /// </summary>
        public Factor(LogClass log, int level = 0)
        {
            value = null;
            type = null;
            global = level == 0;
            lineNo = 0;
            name = null;
            plist = null;
            readOnly = false;
            shared = false;
            logger = log;
        }
        /// <summary>
        /// Chooses a parser from the token at ip: names and Self, numbers, other literals, shell
        /// commands, anonymous Sub and Function, "(", "[", "{", and the words True, False and
        /// Nothing. For anonymous bodies it increments level, so the caller sees the deeper
        /// nesting.
        /// </summary>
        public bool apply(Scanner tokens, ref int ip, ref int level)
        {
            if ( tokens[ip].attr == Token.TokenAttr.ID || (tokens[ip].attr == Token.TokenAttr.KEYWORD && tokens[ip].symbol.ToUpper().Equals("SELF")) )
			{
                var n = new Name(logger);
                
				if (n.apply( tokens, ref ip ) )
				{
                    // A "[" right after the name makes an array item. The subscripts are parsed as
                    // an EList starting after "[" and stored by position, so a[1, 2] keeps both
                    // expressions under "0" and "1".
                    if (tokens[ip].symbol == "[")
					{
                        var subscripts = new EList(logger);
                        ip++;
                        if (subscripts.apply(tokens, ref ip ) )
						{
                            var c = (Factor)subscripts[0].terms[0].factors[0];
                            this.ftype = FactorType.ARRAY;
                            this.plist = subscripts.convertList();
                            this.name = n;
						}
						else
						{
							ftype = FactorType.ERROR;
                            ip++;
						}
					}
					else if (tokens[ip].symbol == "(")
					{
                        // IsFuncNest tells the argument list whether this call sits inside another
                        // call's arguments, which changes how that list treats a comma after ")".
                        var nest = IsFuncNest(tokens, ip);
                        var p = new ParamList(logger, nest);
						if (p.apply(tokens, ref ip) )
						{
						  	ftype = FactorType.FUNC;
                            this.plist = p;
                            this.name = n;
						}
						else
						{
							ftype = FactorType.ERROR;
                            ip++;
						}
					}
					else
					{
						// A name followed by neither "[" nor "(" is a plain variable.
						this.ftype = FactorType.SCALAR;
                        this.name = n;
					}
				}
				else
				{
                    ip++;
					this.ftype = FactorType.ERROR;
				}
				
			}
			else if (tokens[ip].attr == Token.TokenAttr.NUM)
			{
                // Range consumes tokens even when it fails, so ip is saved here and restored for
                // the hash and plain integer cases.
                var ipTemp = ip;
                var r = new Range(logger);
                if (r.apply(tokens, ref ip))
                {
                    this.ftype = FactorType.RANGE;
                    this.value = r;
                }
                else if (tokens[ipTemp + 1].symbol.Equals(":"))
                {
                    // A number followed by ":" starts a key:value hash, which applyHash reads from
                    // the key token onward.
                    ip = ipTemp;
                    if (applyHash(tokens, ref ip))
                    {
                        this.ftype = FactorType.HASH;
                    }
                    else
                    {
                        this.ftype = FactorType.ERROR;
                    }
                }
                else
                {
                    ip = ipTemp;
                    this.ftype = Factor.FactorType.CONST;
                    // Integer constant: 42 becomes the Int32 42.
                    this.value = int.Parse(tokens[ip].symbol);
                    ip++;
                }
			}
			else if (tokens[ip].attr == Token.TokenAttr.REAL)
			{
				this.ftype = Factor.FactorType.CONST;
				// double.Parse uses the current culture, so the decimal separator it accepts
				// follows that culture.
				this.value = double.Parse( tokens[ip].symbol);
				ip++;
			}
			else if (tokens[ip].attr == Token.TokenAttr.STRING)
			{
                // A string followed by ":" starts a hash; otherwise the string's symbol becomes
                // the constant as is.
                if (tokens[ip+1].symbol.Equals(":"))
                {
                    if (applyHash(tokens, ref ip))
                    {
                        this.ftype = FactorType.HASH;
                    }
                    else
                    {
                        this.ftype = FactorType.ERROR;
                    }
                }
                else
                { 
                   this.ftype = Factor.FactorType.CONST;
				   this.value = tokens[ip].symbol;
				   ip++;
                }
			}
            else if (tokens[ip].attr == Token.TokenAttr.HEX)
            {
                if (tokens[ip + 1].symbol.Equals(":"))
                {
                    if (applyHash(tokens, ref ip))
                    {
                        this.ftype = FactorType.HASH;
                    }
                    else
                    {
                        this.ftype = FactorType.ERROR;
                    }
                }
                else
                {
                    this.ftype = Factor.FactorType.CONST;
                    // The two prefix characters are dropped and the rest is parsed as hex, e.g.
                    // 0x1F gives 31. Eight digits with the top bit set come out negative: FFFFFFFF
                    // gives -1.
                    var hex = tokens[ip].symbol.Substring(2);
                    this.value = int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                    ip++;
                }
            }
			else if (tokens[ip].attr == Token.TokenAttr.DECIMAL)
			{
				this.ftype = Factor.FactorType.CONST;
				this.value = decimal.Parse( tokens[ip].symbol);
				ip++;
			}
            else if (tokens[ip].attr == Token.TokenAttr.REGEX)
            {
                this.ftype = Factor.FactorType.CONST;
                // The token text is compiled as a Regex here, so an invalid pattern throws
                // ArgumentException while parsing.
                this.value = new Regex(tokens[ip].symbol);
                ip++;
            }

            else if (tokens[ip].attr == Token.TokenAttr.SHELL)
            {
                // A shell command token becomes a ShellClass. An optional "<" followed by a string
                // or a name then sets its standard input.
                this.ftype = Factor.FactorType.SHELL;
                this.value = new ShellClass(tokens[ip].symbol);
                ip++;
                if (tokens[ip].symbol.Equals("<"))
                {
                    ip++;
                    // A string gives the input text itself; a name is stored by its spelling with
                    // StdinIsSymbol set.
                    if (tokens[ip].attr == Token.TokenAttr.STRING)
                    {
                        ((ShellClass)this.value).Stdin = tokens[ip].symbol;
                    }
                    else if (tokens[ip].attr == Token.TokenAttr.ID)
                    {
                        ((ShellClass)this.value).Stdin = tokens[ip].symbol;
                        ((ShellClass)this.value).StdinIsSymbol = true;
                    }
                    else
                    {
                        // Any other token after "<" makes the factor an error, but it is still
                        // consumed below.
                        this.ftype = Factor.FactorType.ERROR;
                    }
                    ip++;
                }
            }
            /*
				 * anonymous sub or function
				 * definition
				 * 
				    sub (param1, param2...)
					{
					    // process
					};

				  function (param1, param2...)
				    {
				      // process
				    };
				 */
            else if (tokens[ip].attr == Token.TokenAttr.KEYWORD && tokens[ip].symbol.ToUpper().Equals("SUB"))
            {
                // Each anonymous sub gets a fresh GUID string as its name, so every definition has
                // a distinct name.
                var fname = Guid.NewGuid().ToString();
                var stmttype = Statement.StmtType.SUB;
                // The factor is made local, and level is raised for the body that follows.
                ftype = FactorType.ANONYMOUS_S;
                global = false;
                level++;
                ip++;
                var p = new ParamList(logger);
                if (p.apply(tokens, ref ip))
                {
                    plist = p;
                    value = new FunctionClass(fname, -1, true, p);
                    name = new Name(logger);
                    name.Add(fname);
                    // Copies this.global, which was just set false.
                    name.global = this.global;
                    // A ";" between the parameter list and the body is skipped.
                    if ( tokens[ip].symbol.Equals(";") ) ip++;
                    // The body block is given the generated name and the same parameter list as
                    // the FunctionClass.
                    var b = new Block(logger, stmttype, null, 0, p, fname);
                    // The last argument differs between sub (false) and function (true); a body
                    // that fails to parse makes the factor an ERROR.
                    if (b.apply(tokens, ref ip, false))
                    {
                        ((FunctionClass)value).block = b;
                    }
                    else
                    {
                        ftype = FactorType.ERROR;
                    }
                }
                else
                {
                    ftype = FactorType.ERROR;
                    ip++;
                }
            }
            else if (tokens[ip].attr == Token.TokenAttr.KEYWORD && tokens[ip].symbol.ToUpper().Equals("FUNCTION"))
            {
                // Mirrors the Sub branch above, with ANONYMOUS_F and StmtType.FUNCTION.
                var fname = Guid.NewGuid().ToString();
                ftype = FactorType.ANONYMOUS_F;
                var stmttype = Statement.StmtType.FUNCTION;
                level++;
                global = false;
                ip++;
                var p = new ParamList(logger);
                if (p.apply(tokens, ref ip))
                {
                    plist = p;
                    value = new FunctionClass(fname, -1, true, p);
                    name = new Name(logger);
                    name.Add(fname);
                    name.global = this.global;
                    if (tokens[ip].symbol.Equals(";")) ip++;
                    var b = new Block(logger, stmttype, null, 0, p, fname);
                    if (b.apply(tokens, ref ip, true))
                    {
                        ((FunctionClass)value).block = b;
                    }
                    else
                    {
                        ftype = FactorType.ERROR;
                    }
                }
                else
                {
                    ftype = FactorType.ERROR;
                    ip++;
                }
            }
            else if (tokens[ip].symbol == "(")
            {
                // A "(" followed by a number and ".." is a range such as (1..5); any other "("
                // opens a grouped expression.
                if (tokens[ip + 1].attr == Token.TokenAttr.NUM && tokens[ip + 2].symbol == "..")
                {
                    var r = new Range(logger);
                    if (r.apply(tokens, ref ip))
                    {
                        ftype = FactorType.RANGE;
                        value = r;
                    }
                    else
                    {
                        ftype = FactorType.ERROR;
                    }
                }
                else
                {
                    ip++;
                    // The inner expression is parsed from level 0 and kept whole as an EXPR
                    // factor, like the (a+b) of (a+b)*c.
                    var expr = new Expr(logger, 0, false);
                    if (expr.apply(tokens, ref ip))
                    {
                        ftype = Factor.FactorType.EXPR;
                        value = expr;
                        ip++;       // skip )
                    }
                    else
                    {
                        ftype = FactorType.ERROR;
                        ip++;
                    }
                }
            }
            else if (tokens[ip].symbol == "[")
            {
                // [a, b] becomes a LIST whose value is the EList of item expressions; [] gives an
                // empty one.
                var l = new EList(logger);
                if (l.apply(tokens, ref ip))
                {
                    ftype = Factor.FactorType.LIST;
                    value = l;
                }
                else
                {
                    ftype = FactorType.ERROR;
                    ip++;
                }
            }
            else if (tokens[ip].symbol == "{")
            {
                // {...} becomes a HASH whose value is a ParamList, keyed by name for {x:1} forms
                // or by position for {a, b}.
                var p = new ParamList(logger);
                if (p.apply(tokens, ref ip))
                {
                    ftype = Factor.FactorType.HASH;
                    value = p;
                }
                else
                {
                    ftype = FactorType.ERROR;
                    ip++;
                }
            }
            else if (tokens[ip].symbol.ToLower().Equals("true"))
            {
                // True, False and Nothing are matched case-insensitively on the symbol, whatever
                // its token kind; Nothing yields a null constant.
                this.value = true;
                this.ftype = Factor.FactorType.CONST;
                ip++;
            }
            else if (tokens[ip].symbol.ToLower().Equals("false"))
            {
                this.value = false;
                this.ftype = Factor.FactorType.CONST;
                ip++;
            }
            else if (tokens[ip].symbol.ToLower().Equals("nothing"))
            {
                this.value = null;
                this.ftype = Factor.FactorType.CONST;
                ip++;
            }
            else
            {
                // Any other token is an error and is skipped so the caller can continue past it.
                ftype = FactorType.ERROR;
                ip++;
            }
            return FactorType.ERROR != ftype;
		}
		/// <summary>
		/// Negates numeric constants or the wrapped expression; a variable, item or call becomes
		/// the expression 0 - it. Other constants, such as strings, are left unchanged.
		/// </summary>
		public void invert()
		{
            if (ftype == FactorType.SCALAR || ftype == FactorType.ARRAY || ftype == FactorType.FUNC)
            {
                // MemberwiseClone runs before ftype, name and plist are cleared, so the copy keeps
                // the original name and subscripts. Being a shallow copy, it shares the same Name
                // and plist objects.
                var e = new Expr(logger);
                e.wrap(0, global, lineNo);
                var t = new Term(logger);
                t.factors.Add(MemberwiseClone());
                e.terms.Add(t);
                e.operators.Add(Expr.Operator.SUB);
                ftype = FactorType.EXPR;
                value = e;
                name = null;
                plist = null;
                return;
            }
			// A null constant, as made by Nothing, stays null.
			if ( value == null ) return;
            if (value is Int32)
            {
                value = -( (Int32) value);
            }
            else if (value is double)
            {
                value = -((double)value);
            }
            else if (value is decimal)
            {
                value = -((decimal)value);
            }
            else if (value is Expr)
            {
                ((Expr)value).invert();
            }
		}
		/// <summary>
		/// Requires name to be set, because name.ToString() is called for the lookup; the value
		/// returned is this factor's own value field.
		/// </summary>
		public object getValue(SymbolTable global, SymbolTable local)
		{
			SymbolDef symdef = null;
			if ( this.global )
			{
                if (global.ContainsKey(name.ToString()))
                {
                    symdef = global[name.ToString()];
                }
			}
			else
			{
				if ( local.ContainsKey(name.ToString()) )
				{
					symdef = local[name.ToString()];
				}
			}
			return value;
		}
		/// <summary>
		/// Stores val as text: a new SymbolDef holding val.ToString() replaces any entry under the
		/// dotted name in the global or local table. A null val throws NullReferenceException.
		/// </summary>
		public void setValue(SymbolTable global, SymbolTable local, object val)
        {
            SymbolDef symdef = new SymbolDef();
            symdef.value = val.ToString();
			if (this.global)
			{
				global[name.ToString()] = symdef;
			}
			else
			{
				local[name.ToString()] = symdef;
			}
		}
		/// <summary>
		/// Debug text that starts on a new line, e.g. "Factor: local; ftype=SCALAR; name=a.b; ".
		/// Value and the plist keys are added only when present.
		/// </summary>
		public override string ToString()
		{
            var sb = new StringBuilder();
			sb.Append("\n    Factor: "  );
			if ( this.global ) 
				sb.Append ("global; ");
			else 
				sb.Append ("local; ");
			sb.Append (string.Format ("ftype={0}; ", this.ftype));
			if (this.name != null) 
                sb.Append (string.Format ("name={0}; ", this.name.ToString()));
			if (this.value != null)
				sb.Append(string.Format ("value={0}; ", this.value));
			if ( this.plist != null && this.plist.Count > 0 )
			{
				var sb2 = new StringBuilder ();
				string str;
				foreach(var k in this.plist.Keys)
				{
					str = k.ToString();
					sb2.Append ( str );
					sb2.Append (", ");
				}
				sb.Append(string.Format ("plist={0}; ", sb2.ToString()));
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Makes this factor the constant x and records x's runtime type; x must not be null, since
		/// GetType is called on it.
		/// </summary>
		public void wrap(object x, bool global = false, int lineNo = 0)
		{
			this.ftype = Factor.FactorType.CONST;
            this.type = x.GetType();
			this.value = x;
			this.global = global;
            this.lineNo = lineNo;
		}

        /// <summary>
        /// Same as the overload above, but also sets readOnly and shared.
        /// </summary>
        public void wrap(object x, bool global, bool readOnly, bool shared, int lineNo = 0)
        {
            this.ftype = Factor.FactorType.CONST;
            this.type = x.GetType();
            this.value = x;
            this.global = global;
            this.readOnly = readOnly;
            this.shared = shared;
            this.lineNo = lineNo;
        }

        /// <summary>
        /// Makes a variable reference from a dotted string: "a.b" is split into the parts a and b.
        /// </summary>
        public void wrap(string name, Type type, bool global = false, int lineNo = 0)
        {
            this.ftype = FactorType.SCALAR;
            this.type = type;
            this.value = null;
            this.name = new Name(logger);
            this.name.wrap(name);
            this.global = global;
            this.lineNo = lineNo;
        }
        /// <summary>
        /// Reads key:value pairs directly from the tokens, starting at the key. Each value must be
        /// a single NUM, HEX, STRING or REAL token, and pairs are separated by ",". The run must
        /// end with "}": only then is value set, with ip left on the "}". A duplicate key throws
        /// from Dictionary.Add.
        /// </summary>
        private bool applyHash(Scanner tokens, ref int ip)
        {
            bool result = true;
            this.ftype = FactorType.HASH;
            Dictionary<object, object> dictionary = new Dictionary<object, object>();
            // Each pair spans four tokens: key, ":", value, and then "," or "}". For 1:10, 2:20 }
            // ip steps by 4 once and then by 3, ending on "}" with keys "1" and "2".
            while (tokens[ip + 1].symbol.Equals(":"))
            {
                if (tokens[ip + 2].attr == Token.TokenAttr.NUM)
                {
                    dictionary.Add(tokens[ip].symbol, int.Parse(tokens[ip + 2].symbol));
                }
                else if (tokens[ip + 2].attr == Token.TokenAttr.HEX)
                {
                    dictionary.Add(tokens[ip].symbol, int.Parse(tokens[ip + 2].symbol.Substring(2), System.Globalization.NumberStyles.HexNumber));
                }
                else if (tokens[ip + 2].attr == Token.TokenAttr.STRING)
                {
                    dictionary.Add(tokens[ip].symbol, tokens[ip + 2].symbol);
                }
                else if (tokens[ip+2].attr == Token.TokenAttr.REAL)
                {
                    dictionary.Add(tokens[ip].symbol, double.Parse(tokens[ip + 2].symbol));
                }
                else
                {
                    // Any other value token, such as a name or an expression, fails the whole
                    // hash.
                    result = false;
                    break;
                }
                if (tokens[ip + 3].symbol.Equals(","))
                {
                    ip += 4;
                    continue;
                }
                else if (tokens[ip + 3].symbol.Equals("}"))
                {
                    this.value = dictionary;
                    ip += 3;
                    break;
                }
                else
                {
                    result = false;
                    break;
                }
            };
            return result;
        }
        /// <summary>
        /// Walks backwards from the "(" at ip and returns true when a second "(" preceded by a
        /// name or New is found before "=", a keyword, the start of tokens or a ";", i.e. when
        /// this call is an argument of another call.
        /// </summary>
        private bool IsFuncNest(Scanner tokens, int ip)
        {
            // State 1 finds the "(" of the call being parsed, which is preceded by a name. State 2
            // then searches further back for the "(" of an enclosing call, skipping bracket pairs
            // that close before ip.
            int state = 1;
            int startPos = ip;
            int closedGroups = 0;   // brackets closed again before ip, e.g. the (..) of f in f(a) + g(
            // A ";" ends the search with false.
            while (!tokens[startPos].symbol.Equals(";"))
            {
                switch (state)
                {
                    case 1:
                        {
                            if (tokens[startPos].symbol.Equals("(") && tokens[startPos - 1].attr == Token.TokenAttr.ID )
                            {
                                state = 2;
                                startPos--;
                            }
                            else if (tokens[startPos].symbol.Equals("=") || tokens[startPos].attr == Token.TokenAttr.KEYWORD)
                            {
                                return false;
                            }
                            else
                            {
                                if (startPos > 0)
                                {
                                    startPos--;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        break;
                    case 2:
                        {
                            // For x = f(a) + g(b), checked at g's "(", the ")" after a raises
                            // closedGroups to 1 and f's "(" lowers it back to 0 instead of
                            // matching; "=" then returns false. For x = f(g(a)), the "(" after f
                            // is reached with closedGroups 0, so the result is true.
                            if (tokens[startPos].symbol.Equals(")"))
                            {
                                closedGroups++;
                                startPos--;
                            }
                            else if (tokens[startPos].symbol.Equals("(") && closedGroups > 0)
                            {
                                closedGroups--;
                                startPos--;
                            }
                            else if (tokens[startPos].symbol.Equals("(") && (tokens[startPos - 1].attr == Token.TokenAttr.ID || tokens[startPos - 1].symbol.ToLower().Equals("new")))
                            {
                                return true;
                            }
                            else if (tokens[startPos].symbol.Equals("=") || tokens[startPos].attr == Token.TokenAttr.KEYWORD)
                            {
                                return false;
                            }
                            else
                            {
                                if (startPos > 0)
                                {
                                    startPos--;
                                }
                                else
                                {
                                    return false;
                                }
                            }

                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an array item with one constant subscript stored as a bare int under "0", e.g.
        /// a[3] gives name a and plist {"0": 3}. Subscripts parsed by apply are stored as Expr
        /// objects instead.
        /// </summary>
        public void wrapArrayItem(string name, int idx, bool global, int lineNo = 0)
        {
            this.ftype = FactorType.ARRAY;
            this.name = new Name(logger);
            this.name.Add(name);
            this.plist = new Dictionary<string, object>();
            this.plist.Add("0", idx);
            this.lineNo = lineNo;
            this.global = global;
        }
	}
}
