/*
 * Parses an expression from Scanner tokens into a list of Term objects joined by Operator values,
 * and toRPN flattens it into reverse Polish order. apply moves the shared index ip forward through
 * the tokens: one term, then pairs of operator and term until no operator follows, logging EX001
 * to EX003 on failure. Operators within one Expr carry no precedence, and toRPN applies them left
 * to right. Parsing stops after any term past the first that reports itself boolean.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nbasic
{
	[Serializable]
	public class Expr
	{
		[Serializable]
		public enum Operator {
			ADD,
			SUB,
			CONCAT,
			AND,
			OR,
			EQ,
			NE,
			GT,
			GE,
			LT,
			LE
		};

		/// <summary>
		/// sign marks a leading minus and is applied to the first term only; not marks a leading
		/// not keyword.
		/// </summary>
		public bool sign;
		public bool not;
		public List<Term> terms;
		public List<Operator> operators;
		public bool boolean;
		public int level;

		/// <summary>
		/// Excluded from serialization, so a deserialized Expr has a null logger.
		/// </summary>
		[NonSerialized]
		LogClass logger;
		bool exprList;		// Expr List Only if true

		public Expr(LogClass log, int lev=0, bool ExprList=false)
		{
			logger = log;
			level = lev;
			terms = new List<Term>();
			operators = new List<Operator>();
			exprList = ExprList;
		}

		public bool apply(Scanner tokens, ref int ip)
		{
			// Phase 4 has no case: it falls through to the operator read after the switch, which
			// either loops back to phase 3 or ends the parse.
			int phase = 1;	// 1: Term 2: Operator 3: Term
			bool bRet = true;
			
			Token token = tokens[ip];
			// Skips leading ';' tokens that are not string literals; running off the end fails
			// without logging.
			while (token.symbol.Equals(";") && token.attr != Token.TokenAttr.STRING) {
				ip++;
				if (ip >= tokens.Count) {
					return false;
				}
				token = tokens[ip];
			}
			// A leading sign or "not" is consumed once: the sign negates the first term, "not" the
			// whole expression.
			if (token.symbol.Equals("-") && token.attr==Token.TokenAttr.OPERATOR) {
				sign = true;
				ip++;
			} else if (token.symbol.Equals("+") && token.attr==Token.TokenAttr.OPERATOR) {
				sign = false;
				ip++;
			} else if (token.symbol.ToLower().Equals("not") && token.attr==Token.TokenAttr.KEYWORD) {
				not = true;
				boolean = true;
				ip++;
			}
			
			for (;;) {
				switch (phase) {
					case 1:
						if (!applyTerm(tokens, ref ip)) {
							// Errors report the line of the first token after any skipped ';'
							// tokens.
							logger.error(token.lineNo, "Parser", "EX001", "");
							return false;
						}
						phase = 2;
						if (exprList) {
							// Inside a nested expression list, a term that reports closed ends
							// this Expr at once.
							if (level > 0 && terms[terms.Count - 1].closed) {
								return bRet;
							}
						}
						continue;

					case 2:
						if (applyOperator(tokens, ref ip)) {
							phase = 3;
							continue;
						}
						// With no operator, the Expr ends cleanly at the end of the tokens, at ';'
						// or ')', at a keyword or at a comma; anything else is EX002.
						if (isEnd(tokens, ip) || tokens[ip].attr == Token.TokenAttr.KEYWORD || tokens[ip].symbol == ",") {
							return bRet;
						}
						logger.error(token.lineNo, "Parser", "EX002", "");
						return false;

					case 3:
						if (!applyTerm(tokens, ref ip)) {
							logger.error(token.lineNo, "Parser", "EX003", "");
							return false;
						}
						// Checked after applyTerm has replaced boolean with the new term's flag,
						// so whether parsing stops depends on the right-hand term.
						if (boolean || (exprList && level>0 && terms[terms.Count - 1].closed)) {
							return bRet;
						}
						phase = 4;
						continue;
				}
				if (!applyOperator(tokens, ref ip)) {
					break;
				}
				phase = 3;
			}
			
			return bRet;
		}
	
		protected bool applyTerm(Scanner tokens, ref int ip)
		{
			Term term = new Term(logger, level);
			if (term.apply(tokens, ref ip)) {
				// Only the first term takes the leading sign: for -a+b, a is inverted and b is
				// not.
				if (sign && terms.Count == 0) {
					term.invert();
				}
				// Overwritten by each new term, so a flag set earlier by and, or or not does not
				// survive the next term.
				boolean = term.boolean;
				terms.Add(term);
				return true;
			}

			return false;
		}

		protected bool applyOperator(Scanner tokens, ref int ip)
		{
			Token token = null;
			if (ip < tokens.Count) {
				token = tokens[ip];
			} else {
				return false;
			}
			
			bool bRet = true;
			// Lower-casing makes the and and or keywords case-insensitive.
			string s = token.symbol.ToLower();

			if (token.attr == Token.TokenAttr.OPERATOR && s.Equals("+")) {
				operators.Add(Operator.ADD);
				ip++;
				// A ';' delimiter right after +, - or & is skipped, so the next term may come
				// after it.
				if (tokens[ip].attr == Token.TokenAttr.DELIM && tokens[ip].symbol.Equals(";")) {
					ip++;
				}
			} else if (token.attr == Token.TokenAttr.OPERATOR && s.Equals("-")) {
				operators.Add( Operator.SUB);
				ip++;
				if (tokens[ip].attr == Token.TokenAttr.DELIM && tokens[ip].symbol.Equals(";")) {
					ip++;
				}
			} else if (token.attr == Token.TokenAttr.OPERATOR && s.Equals("&")) {
				operators.Add(Operator.CONCAT);
				ip++;
				if (tokens[ip].attr == Token.TokenAttr.DELIM && tokens[ip].symbol.Equals(";")) {
					ip++;
				}
			} else if (token.attr == Token.TokenAttr.KEYWORD && s.Equals("and")) {
				operators.Add(Operator.AND);
				boolean = true;
				ip++;
			} else if (token.attr == Token.TokenAttr.KEYWORD && s.Equals("or")) {
				operators.Add(Operator.OR);
				boolean = true;
				ip++;
			} else if (token.attr == Token.TokenAttr.KEYWORD && s.Equals("<") && tokens[ip-1].attr == Token.TokenAttr.SHELL) {
				operators.Add(Operator.LT);
				boolean = false;
				ip++;
			} else {
				bRet = false;
			}

			return bRet;
		}
		
		protected bool isEnd(Scanner tokens, int p)
		{
			if (p >= tokens.Count) {
				return true;
			}

			Token t = tokens[p];
			return t.symbol.Equals(";") || t.symbol.Equals(")");
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			int n = 0;
			if (terms.Count > 0) {
				// A single term with one factor prints as that factor alone; otherwise the terms
				// and operators are listed in order.
				if (terms.Count == 1 && terms[0].factors.Count == 1) {
					sb.Append(terms[0].factors[0].ToString());
				} else {
					
					sb.Append("\n Expr: ");
					if (sign) {
						sb.Append("SIGN \"-\"; ");
					}
					foreach (var t in terms) {
						sb.Append(t);
						if (n < operators.Count) {
							sb.Append(string.Format("\n  OP=\"{0}\"", operators[n]));
							n++;
						}
					}
				}
			} else {
				sb.Append("Nothing");
			}

			return sb.ToString();
		}

		public List<object> toRPN()
		{
			List<object> rpnList = new List<object>();
			bool first = true;

			int k = 0;
			int n = 0;
			for (k=0; k<terms.Count; k++) {
				Term t = terms[k];
				List<object> rpns = t.toRPN();
				rpnList.AddRange(rpns);
				// The first pass emits two terms before the first operator, and each later term is
				// followed by the next operator: terms a, b, c with +, - give a b + c -.
				if (first && terms.Count >= 2) {									// Expr:<Term>*2<Operator>
					k++;
					t = terms[k];
					rpns = t.toRPN();
					rpnList.AddRange(rpns);
					first = false;
				}

				if (n < operators.Count) {
					object op = operators[n];
					rpnList.Add(op);
					n++;
				}
			}

			return rpnList;
		}

		public void invert()
		{
			// Negates the whole expression by inverting every term, unlike the parse-time sign,
			// which touches only the first term.
			sign = true;
			foreach (var t in terms) {
				t.invert();
			}
		}

		public void setLevel(int lev)
		{
			level = lev;
			foreach (var t in terms) {
				t.setLevel(lev);
			}
		}

		public void wrap(object x, bool global = false, int lineNo=0)
		{
			// Each wrap replaces the content with one Term and no operators, so toRPN then yields
			// only that term's output.
			terms.Clear();
			operators.Clear();
			Term t = new Term(logger, level);
			t.wrap(x, global, lineNo);
			terms.Add(t);
		}

		public void wrap(string name, Type type, bool global = false, int lineNo = 0)
		{
			terms.Clear();
			operators.Clear();
			Term t = new Term(logger, level);
			t.wrap(name, type, global, lineNo);
			terms.Add(t);
		}

		public void wrap(object x, bool global, bool readOnly, bool shared, int lineNo=0)
		{
			terms.Clear();
			operators.Clear();
			Term t = new Term(logger, level);
			t.wrap(x, global, lineNo);
			terms.Add(t);
		}

		public void wrapArrayItem(string name, int idx, bool global, int lineNo=0)
		{
			terms.Clear();
			operators.Clear();
			Term t = new Term(logger, level);
			t.wrapArrayItem(name, idx, global, lineNo);
			terms.Add(t);
		}
	}
}
