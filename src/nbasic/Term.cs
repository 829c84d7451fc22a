/*
 * Parses one multiplicative or comparison term from the scanner's token list into alternating
 * factors and operators, then flattens it into reverse Polish order. apply runs a small state
 * machine that switches between reading a Factor and reading an operator. It advances the index
 * ip, which the caller passes by reference, so ip ends just past what the term consumed. A
 * comparison operator ends the term after its right-hand factor, while *, / and % chain any number
 * of factors. toRPN emits the parsed operands and operators in postfix order, and the wrap methods
 * replace the contents with a single prebuilt factor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nbasic {
    [Serializable]
    public class Term {
        /// <summary>
        /// MUL, DIV and REM chain factors; EQ through LE are comparisons and make the term boolean.
        /// </summary>
        public enum Operator { MUL, DIV, REM, EQ, NE, GT, GE, LT, LE };
        public bool sign;
        /// <summary>
        /// Filled with Factor objects by parsing or wrapping; toRPN also accepts Expr entries and
        /// expands them in place.
        /// </summary>
        public List<object> factors;
        public List<Operator> operators;
        /// <summary>
        /// Set by applyOperator when a comparison operator is read; apply then stops after the next
        /// factor.
        /// </summary>
        public bool boolean;
        public bool closed;     // the term ended on the closing bracket of the list it is in
        [NonSerialized]
        private LogClass logger;
        /// <summary>
        /// Bracket nesting depth; factor parsing may change it through a ref argument, and a
        /// closing bracket ends the term only while it is above zero.
        /// </summary>
        public int level;
        public Term(LogClass log, int lev=0) {
            factors = new List<object>();
            operators = new List<Operator>();
            logger = log;
            level = lev;
        }
        /// <summary>
        /// Returns false only when a factor fails to parse. Reaching the end of the tokens, or a
        /// token that is not an operator, ends the term successfully and leaves ip on that token
        /// for the caller.
        /// </summary>
        public bool apply(Scanner tokens, ref int ip) {
            const int START = 1;
            const int HASFACTORS = 2;
            const int HASFACTORS_OPERATOR = 3;
            const int HASOPERAND = 4;
            int ps = START;
            bool ret = true;

            while(true) {
                if (ip < tokens.Count) {
                    int lineNo = tokens[ip].lineNo;
                } else {
                    // Running out of tokens counts as a complete term, even right after an
                    // operator.
                    return true; 
                }
                // A unary minus is recognised only right after an operator token and sets sign for
                // the factor that follows. This reads tokens[ip - 1], so ip must be at least 1 here.
                sign = false;
                if (tokens[ip].attr == Token.TokenAttr.OPERATOR && tokens[ip].symbol.Equals("-") && tokens[ip -1].attr == Token.TokenAttr.OPERATOR) {
                    sign = true;
                    ip++;
                }
                switch (ps) {

                case START:
                    Factor factor = new Factor(logger, level);
                    // Factor.apply advances ip past the factor and may change level through its
                    // ref argument.
                    if (factor.apply(tokens, ref ip, ref level)) {
                        if (sign) factor.invert();
                        factors.Add(factor);
                        ps = HASFACTORS;
                    } else {
                        ret = false;
                        return ret;
                    }
                    break;
                case HASFACTORS:
                    // Inside brackets, a closing bracket finishes the term; it is consumed here
                    // and closed is set so the enclosing list can see it.
                    if (level > 0) {
                        if (tokens[ip].symbol.Equals("]") || tokens[ip].symbol.Equals(")") || tokens[ip].symbol.Equals("}")) {
                            ip++;
                            closed = true;
                            return ret;
                        }
                    }

                    if (applyOperator(tokens, ref ip)) {
                        ps = HASFACTORS_OPERATOR;
                    } else {
                        // No operator follows, so the term is a single factor and ip is left on
                        // the unrecognised token.
                        return ret;
                    }
                    break;
                case HASFACTORS_OPERATOR:
                    factor = new Factor(logger, level);
                    if (factor.apply(tokens, ref ip, ref level)) {
                        if (sign) factor.invert();
                        factors.Add(factor);
                        // A comparison takes exactly one right operand: for a < b the term ends
                        // with factors [a, b] and operators [LT].
                        if (boolean) {
                            return ret;
                        }
                        ps = HASOPERAND;
                    } else {
                        ret = false;
                        return ret;
                    }
                    break;
                case HASOPERAND:
                    if (level > 0) {
                        if (tokens[ip].symbol == "]" || tokens[ip].symbol == ")") {
                            ip++;
                            closed = true;
                            return ret;
                        }
                    }
                    if (applyOperator(tokens, ref ip)) {
                        ps = HASFACTORS_OPERATOR;
                    } else {
                        return ret;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Maps the token at ip to an Operator, appends it and advances ip. Returns false without
        /// moving ip when the token is not one of the nine operators or the tokens have run out.
        /// </summary>
        protected bool applyOperator(Scanner tokens, ref int ip) {
            Token t = null;
            if (ip < tokens.Count) {
                t = tokens[ip];
            } else {
                return false;
            }
            bool stat = true;
            if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("*")) {
                operators.Add(Operator.MUL);
                ip++;
                // A ';' token directly after *, / or % is skipped so the next factor is read after
                // it; comparison operators do not skip it.
                if (tokens[ip].symbol.Equals(";"))
                    ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("/")) {
                operators.Add(Operator.DIV);
                ip++;
                if (tokens[ip].symbol.Equals(";"))
                    ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("%")) {
                operators.Add(Operator.REM);
                ip++;
                if (tokens[ip].symbol.Equals(";"))
                    ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("=")) {
                operators.Add(Operator.EQ);
                boolean = true;
                ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("<>")) {
                operators.Add(Operator.NE);
                boolean = true;
                ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals(">")) {
                operators.Add(Operator.GT);
                boolean = true;
                ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals(">=")) {
                operators.Add(Operator.GE);
                boolean = true;
                ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("<")) {
                operators.Add(Operator.LT);
                boolean = true;
                ip++;
            } else if (t.attr == Token.TokenAttr.OPERATOR && t.symbol.Equals("<=")) {
                operators.Add(Operator.LE);
                boolean = true;
                ip++;
            } else {
                stat = false;
            }
            return stat;
        }
        /// <summary>
        /// True when the token at p is ';'.
        /// </summary>
        protected bool isEnd(Scanner tokens, int p) {
            var token = tokens[p];
            return token.symbol.Equals(";");
        }
        override public string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("\n  Term: ");
            if (factors.Count > 0) {
                sb.Append(string.Format("\n  Factors={0}; ", factors.Count));
                foreach (var factor in factors) {
                    sb.Append(factor.ToString());
                }
            }
            if (operators.Count > 0) {
                sb.Append(string.Format("\n  Operators={0}; ", operators.Count));
                foreach (var op in operators) {
                    sb.Append(" OP=\"" + op + "\"");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces postfix order by emitting the first two factors before the first operator, then
        /// each further factor followed by the next operator. For factors [a, b, c] and operators
        /// [MUL, DIV] the result is a, b, MUL, c, DIV, which evaluates left to right as (a*b)/c.
        /// </summary>
        public List<object> toRPN() {
            List<object> lst = new List<object>();
            bool first = true;

            for (int i = 0, j = 0; i < factors.Count; i++) {
                object f = factors[i];
                // A nested expression is spliced in as its own postfix sequence rather than added
                // as one object.
                if (f is Expr) {
                    Expr e = (Expr)f;
                    List<object> x = e.toRPN();
                    lst.AddRange(x);
                } else {
                    lst.Add(f);
                }

                // Runs only on the first pass and pulls the second factor forward, so the first
                // operator follows both of its operands.
                if (first && factors.Count >= 2) {
                    i++;
                    f = factors[i];
                    if (f is Expr) {
                        Expr e = (Expr)f;
                        List<object> x = e.toRPN();
                        lst.AddRange(x);
                    } else {
                        lst.Add(f);
                    }
                    first = false;
                }
                if (j < operators.Count) {
                    Operator op = operators[j];
                    lst.Add(op);
                    j++;
                }
            }
            return lst;
        }
        /// <summary>
        /// Sets sign and negates the first factor already parsed, which negates the product.
        /// </summary>
        public void invert() {
            sign = true;
            if (factors.Count > 0) ((Factor)factors[0]).invert();
        }

        /// <summary>
        /// Replaces any parsed content with one Factor wrapping x at this term's level, so toRPN
        /// yields just that factor.
        /// </summary>
        public void wrap(object x, bool global = false, int lineNo = 0) {
            factors.Clear();
            operators.Clear();
            Factor f = new Factor(logger, level);
            f.wrap(x, global, lineNo);
            factors.Add(f);
        }
        public void wrap(object x, bool global, bool readOnly, bool shared, int lineNo = 0) {
            factors.Clear();
            operators.Clear();
            Factor f = new Factor(logger, level);
            f.wrap(x, global, lineNo);
            factors.Add(f);
        }
        public void wrap(string name, Type type, bool global = false, int lineNo = 0) {
            factors.Clear();
            operators.Clear();
            Factor f = new Factor(logger, level);
            f.wrap(name, type, global, lineNo);
            factors.Add(f);
        }


        /// <summary>
        /// Each factor is marked global exactly when the new level is 0, and every entry is treated
        /// as a Factor here.
        /// </summary>
        public void setLevel(int lev) {
            level = lev;
            foreach (Factor factor in factors) {
                factor.global = lev == 0;
            }
        }

        /// <summary>
        /// Works like wrap, but the single factor refers to element idx of the named array.
        /// </summary>
        public void wrapArrayItem(string name, int idx, bool global, int lineNo = 0) {
            this.factors.Clear();
            this.operators.Clear();
            Factor f = new Factor(logger, level);
            f.wrapArrayItem(name, idx, global, lineNo);
            factors.Add(f);
        }
    }
}
