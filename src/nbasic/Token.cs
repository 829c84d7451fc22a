/*
 * Represents one lexical token: its text, its category and the source line it came from.
 */
using System;

namespace nbasic {
    public class Token {
        public enum TokenAttr { ID, NUM, REAL, DECIMAL, HEX, KEYWORD, OPERATOR, DELIM, STRING, REGEX, SHELL, ERROR};
        public string symbol;
        public TokenAttr attr;
        public int lineNo;

        public Token() { }

        public Token(string s, TokenAttr a, int ln) {
            this.symbol = s;
            this.attr = a;
            this.lineNo = ln;
        }
        public Token(char c, TokenAttr a, int ln) {
            this.symbol = Char.ToString(c);
            this.attr = a;
            this.lineNo = ln;
        }
        /// <summary>
        /// Formats the token as (symbol, attr, lineNo), for example (+, OPERATOR, 3).
        /// </summary>
        public string toString() {
            return string.Format("({0}, {1}, {2})", this.symbol, this.attr, this.lineNo);
        }
    }
}
