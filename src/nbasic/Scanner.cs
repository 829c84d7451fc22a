/*
 * Turns NightBasic source into a flat list of Token objects held by the Scanner itself, which is a
 * List<Token>. apply(string) first lexes the embedded STDLIB text and then the program, given as a
 * file path or as the text itself, each through apply(Stream). apply(Stream) is a character-driven
 * state machine: an int state chooses the rule for each character, a shared buffer collects the
 * current token's text, and a retry flag feeds the character that ended one token back into the
 * start state. Errors are logged with a code, mostly without stopping the scan, and most of them
 * make apply return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace nbasic {
  /*
     This class creates a list of Tokens from a NightBasic program.
  */
  public class Scanner : List<Token> {
    public const char LF = '\n';
    public const char CR = '\r';
    public const char TAB = '\t';
    /// <summary>
    /// Identifier, number, real-digit and hex tokens stop growing at this length, and further
    /// characters are dropped. 40 holds the longest name defined for programs,
    /// WMI.ComputerSystem_NumberOfLogicalProcessors.
    /// </summary>
    public const int TOKEN_MAX = 40;

    /// <summary>
    /// Every error is sent here with the line number, StageName and a code string.
    /// </summary>
    private LogClass logger = null;
    public string StageName = "Scanner";

    public string SourceFile = "";
    /// <summary>
    /// A character in this list starts state 28, which may join a following '=' into a
    /// two-character operator.
    /// </summary>
    public char[]operators = { '+', '-', '*', '/', '%', '=' };
    /// <summary>
    /// LF is a delimiter too, but state 1 emits it as ";" so each line end separates statements.
    /// </summary>
    public char[]delims = { '(', ')', '[', ']', '{', '}', ';', ':', ',', LF };
    /// <summary>
    /// isKeyword matches these case-insensitively; an identifier not found here becomes an ID
    /// token.
    /// </summary>
    public List<string> keywords = new List<string> {
      "Assert", "Call", "Case", "Catch", "Continue", "Do", "Each", "Else", "ElseIf",
      "End", "Event", "Exit", "Finally", "For", "Goto", "Gosub", "If", "In", "Let",
      "Loop", "Next", "Print", "Raise", "Return", "Select", "Step", "Then", "To", 
      "Try", "Until", "Using", "While",
      // structure.il
      "Begin", "Class", "Const", "Dim", "Enum", "Function", "Imports", 
      "Include", "Module", "New", "Private", "Shared", "Sub", "Synchronized",
      "SystemUsedLine",
      // constant
      "Base", "False", "Nothing", "Self", "True",
      // operator
      "And", "Not", "Or", "Xor"
    };

    public Scanner(LogClass log) {
      logger = log;
    }

    /// <summary>
    /// Tokens are appended to this list, which is never cleared here, so the STDLIB tokens come
    /// before the program's. With file true, source is a path opened as a file; otherwise it is the
    /// program text itself. SourceFile keeps source either way.
    /// </summary>
    public bool apply(string source, bool file = true, bool include = true) {
      bool error = false;
      SourceFile = source;
      byte[]byteArray;

      // ソースコードの前にSTDLIBを字句解析する
      if (include) {
        string Stdlib = "'<< start STDLIB\n" + Properties.Resources.STDLIB + "\n'<< end STDLIB\n";
        byteArray = Encoding.Default.GetBytes(Stdlib);

        using (Stream stream = new MemoryStream(byteArray)) {
          // A failure in the library returns false before the program is scanned at all.
          error = !apply(stream);
          if (error) {
            return false;
          }
        }
      }

      // Stream を使用した字句解析
      // ソースの字句解析
      if (file) {
        using (Stream stream = new FileStream(source, FileMode.Open))
          error = !apply(stream);
      } else {
        byteArray = Encoding.Default.GetBytes(source);
        using (Stream stream = new MemoryStream(byteArray))
          error = !apply(stream);

      }

      return (!error);
    }

    // streamの中身を字句解析する
    // return bool エラー時にfalse
    public bool apply(Stream stream) {
      // state picks the rule for the current character, starting at 1; prevState remembers where
      // to return after a '_' continuation.
      int state = 1, prevState = -1;
      Token t;
      int lineNumber = 1;
      // 論理行を処理中かどうか
      bool scanning_RLL = false;
      // Line where an @"..." string began, used for its token and its error because the string can
      // span lines.
      int atStringLine = 0;

      int charInt = 0;
      char c = LF;
      // When true, the character already in c is handed to the next state without reading another;
      // states set it when a character ends one token and must also be scanned as the start of the
      // next.
      bool retry = false;

      StringBuilder buf = new StringBuilder();
      bool error = false;

      // Set once an identifier spelled exactly System is seen; it then lets one malformed number
      // pass without an error and is cleared when that happens.
      bool detect_system = false;

      StreamReader sr = new StreamReader(stream, Encoding.Default);

      // The loop runs while input remains or the buffer holds a pending token, so after the last
      // read the fake line feed and the retry passes flush that token.
      do {

        if (!retry) {
          charInt = sr.Read();
          // At end of input a line feed is fed instead, so the last line ends like any other even
          // without a trailing newline.
          if (charInt < 0)
            c = LF; // SourceCode has line feed in the end
          else
            c = (char)charInt;
        }

        switch (state) {
        default: 
          logger.error(lineNumber, StageName, "E015", "");
          retry = false;
          error = true;
          break;
        // The retry = false at the end of this case means its character is always consumed; most
        // characters that begin a token are put in buf first.
        case 1: // start state proceed space
          if (isBlank(c)) {
            retry = false;
          } else if (Char.IsLetter(c) || c == '$') {
            state = 2; buf.Append(c); 
          }
          else if (c == '@') 
            state = 23;
          else if (Char.IsDigit(c)) {
            state = 4; buf.Append(c); 
          } else if (c == '.') {
            state = 10;
            buf.Append(c);
          } else if (c == '\'') {
            state = 11; buf.Append(c); 
          } else if (c == '"') { 
            state = 12; 
          } else if (c == '?') {
            state = 19;
          } else if (isOperator(c)) {
            buf.Append(c);
            state = 28;
          } else if (c == '>') {
            state = 14; buf.Append(c);
          } else if (c == '<') {
            state = 15; buf.Append(c);
          } else if (c == '_') { 
            // Continuation always starts from state 1, so state 16 returns here once it meets the
            // line feed.
            prevState = state;
            state = 16;
          } else if (isDelim(c)) {
            if (c == LF) {
              // A line end becomes a ";" DELIM token, so statements are separated by either ';' or
              // a new line.
              buf.Append(';');
              t = new Token(buf.ToString(), Token.TokenAttr.DELIM, scanning_RLL ? 0 : lineNumber);
              if (!scanning_RLL)
                ++lineNumber;
            } else {
              buf.Append(c);
              t = new Token(buf.ToString(), Token.TokenAttr.DELIM, scanning_RLL ? 0 : lineNumber);
            }
            state = 1;
            Add(t);
            buf = new StringBuilder();
          } else if (c == '&') {
            state = 17; buf.Append(c);
          } else if (c == '/') {
            state = 26;
          } else if (c == '`') {
            state = 29;
          } else {
            logger.error(lineNumber, StageName, "E008", " '" + c + "'");
            error = true;
            retry = false;
          }
          retry = false;
          break;
        // Identifiers take letters, digits and '_' after the first character; '$' is allowed only
        // as the first one.
        case 2: //if token is a variable
          if (Char.IsLetter(c) || Char.IsDigit(c) || c == '_') {
            // At TOKEN_MAX the character is dropped; continue jumps to the loop test and then the
            // next read, since retry is false here.
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          } else {
            // The character that ended the identifier is kept through retry and rescanned in state
            // 1 after state 3 emits the token.
            state = 3; retry = true;
          }
          break;
        case 3:
          // The token keeps the spelling as written; only the keyword check ignores case, so print
          // and PRINT both become KEYWORD.
          string val = buf.ToString();
          if (val == "System")
            detect_system = true;
          bool keyword = isKeyword(val);

          if (keyword) {
            t = new Token(val, Token.TokenAttr.KEYWORD, scanning_RLL ? 0 : lineNumber);
          } else {
            t = new Token(val, Token.TokenAttr.ID, scanning_RLL ? 0 : lineNumber);
          }
          
          Add(t);
          state = 1;
          buf = new StringBuilder();
          retry = true;
          break;

        // 12 followed by a space yields NUM "12" and the space is rescanned; '.' moves to state 5,
        // and 'e' or 'E' goes straight to the exponent, so 2e5 is REAL.
        case 4:
          // 整数リテラル＞ [ 0-9+ .[0-9 + ] ]
          if (Char.IsDigit(c)) {
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          }
          else if (c == '.') {
            buf.Append(c); state = 5; // by .数字 (以降REAL)
          } else if (c == 'e' || c == 'E') { 
            buf.Append(c); state = 7; 
          } else if (isBlank(c) || isDelim(c) || isOperator(c) || c == '>' || c == '<') {
            state = 1;
            t = new Token(buf.ToString(), Token.TokenAttr.NUM, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            retry = true;
          } else {
            // For 12abc def, 'a' lands here; unless detect_system is set an error is logged, then
            // bc and the space are skipped and def is scanned afresh.
            if (!detect_system) {
              logger.error(lineNumber, StageName, "E016", Char.ToString(c));
              error = true;
            } else {
              detect_system = false;
            }
            // スペースまで飛ばす
            charInt = sr.Read();
            c = (char)charInt;
            while(charInt >= 0 && c != ' ' && c != LF) {
              charInt = sr.Read();
              c = (char)charInt;
            }
            buf = new StringBuilder();

            state = 1;
            retry = false;
          }
          break;

        // A dot not followed by a digit still closes the number: 3.x gives REAL "3." and then ID
        // x.
        case 5: // 実数リテラル 実数-小数点以下
          if (Char.IsDigit(c)) {
            state = 6;
            buf.Append(c); 
          } else {
            state = 1;
            t = new Token(buf.ToString(), Token.TokenAttr.REAL, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            retry = true;
          }
          break;

        case 6: // 実数-小数点以下つづき 
          if (Char.IsDigit(c)) {
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          }
          else if (c == 'e' || c == 'E') {
            state = 7; buf.Append(c); 
          } else {
            t = new Token(buf.ToString(), Token.TokenAttr.REAL, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            state = 1;
            retry = true;
          }
          break;
        // 1.5e-3 runs through states 4, 5, 6, 7, 8 and 9 and leaves REAL "1.5e-3"; an exponent
        // without digits, as in 1e+ followed by a space, is an error.
        case 7: // 実数-指数部分
          if (Char.IsDigit(c)) {
            buf.Append(c);
            state = 9;
          } else if (c == '+' || c == '-') { 
            state = 8; 
            buf.Append(c); 
          } else {
            // On error the buffer and the current character are discarded and scanning restarts in
            // state 1.
            logger.error(lineNumber, StageName, "E009", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
            retry = false;
          }
          break;
        case 8:
          if (Char.IsDigit(c)) {
            buf.Append(c);
            state = 9;
          } else {
            logger.error(lineNumber, StageName, "E009", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
            retry = false;
          }
          break;
        case 9:
          if (Char.IsDigit(c)) {
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          } else {
            t = new Token(buf.ToString(), Token.TokenAttr.REAL, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            state = 1;
            retry = true;
          }
          break;

        case 10: // token start by .[0-9]
          // ".5" collects digits here; a leading dot followed by a letter is split off, so
          // obj.Method gives ID obj, DELIM "." and ID Method.
          if (Char.IsDigit(c)) {
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          } else if (Char.IsLetter(c)) {
            // 2ndパスでAST生成時のオブジェクトメソッド参照はTokenがsplitされていると処理しづらいので
            // ここで分割しておく
            t = new Token(buf.ToString(), Token.TokenAttr.DELIM, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            buf.Append(c);  // 次の ID のための最初の文字
            state = 2;  // go to IDENT
          } else if (c.Equals('.')) {  // .. 演算子または修飾子
            // Two dots form the operator ".."; both are consumed, as retry stays false.
            buf.Append(c);
            t = new Token(buf.ToString(), Token.TokenAttr.OPERATOR, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            state = 1;
          } else if (buf.Length > 1) {
            // ".5" ends at any other character and is a real number.
            t = new Token(buf.ToString(), Token.TokenAttr.REAL, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            state = 1;
            retry = true;
          } else {
            // A lone '.' followed by anything other than a digit, letter or dot is an error.
            logger.error(lineNumber, StageName, "E010", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
            retry = false;
          }
          break;
        case 11: // INLINE COMMENT OR SELFDOCCOMMENT
          // A comment's text never becomes a token; at its line end only a ";" DELIM is added.
          if (c == LF) {
            if (!scanning_RLL) {
                  ++lineNumber;
                }
            String bufStr = buf.ToString();
            // Any comment beginning with '<< toggles scanning_RLL; lineNumber rises at the opening
            // line and falls at the closing one, so the framed lines, markers included, leave the
            // count unchanged.
            if(bufStr.IndexOf("'<<") == 0) {
              // SELFDOCCOMMENT-ON,OFF
              scanning_RLL = !scanning_RLL;
              if (!scanning_RLL) {
                --lineNumber;
              }
            }

            t = new Token(";", Token.TokenAttr.DELIM, scanning_RLL ? 0 : lineNumber);
            Add(t);
            state = 1;
            buf = new StringBuilder();  // リセット
            continue; // to avoid appending last CHR$(10)
          } else if (c == '\'') {
            // buf always holds at least the opening apostrophe, so the index is valid; two
            // apostrophes in a row switch to the block comment states, which end at the next pair.
            if (buf[buf.Length - 1] == '\'')
              state = 21;
          }

          if (state == 1) continue;

          buf.Append(c);
          break;
        case 12: // DOUBLQUOTE STRING
          // The surrounding quotes are not kept in the token text; a line feed before the closing
          // quote, including the fake one at end of input, is an error.
          if (c == '"') {
            state = 13; 
          } else if (c == LF) {
            // inline STRING not allowed in using nbasic-lang;
            logger.error(lineNumber, StageName, "E011", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
            retry = false;
          } else {
            buf.Append(c);
          }
          break;
        case 13: // DOUBLE QUOTE STRING END?
          // A doubled quote stands for one quote: the source "a""b" gives STRING a"b.
          if (c == '"') {
            buf.Append('"');
            state = 12;
          } else {
            t = new Token(buf.ToString(), Token.TokenAttr.STRING, scanning_RLL ? 0 : lineNumber);
            Add(t);
            state = 1;
            retry = true;
            buf = new StringBuilder();
          }
          break;

        // start as >
        case 14:
          // Only >= and >> are joined; any other next character is rescanned, leaving > alone.
          if (c == '=' || c == '>') {
            buf.Append(c);
            retry = false;
          } else {
            retry = true;
          }

          t = new Token(buf.ToString(), Token.TokenAttr.OPERATOR, scanning_RLL ? 0 : lineNumber);
          Add(t);
          buf = new StringBuilder();
          state = 1;
          break;

        // start as <
        case 15:
          // <>, <= and << are joined; otherwise < stands alone and the next character is
          // rescanned.
          if (c == '>' || c == '=' || c == '<') {
            buf.Append(c);
            retry = false;
          } else {
            retry = true;
          }

          t = new Token(buf.ToString(), Token.TokenAttr.OPERATOR, scanning_RLL ? 0 : lineNumber);
          Add(t);
          buf = new StringBuilder();
          state = 1;
          break;

        case 16:
          // After '_' only blanks may follow until the line feed; that line feed is consumed, so a
          // _ followed by b on the next line stays one statement with no ";" between.
          if (c == ' ' || c == CR || c == TAB) { 
          } else if (c == LF) { 
            state = prevState;
            if (scanning_RLL) { // continue physical line with LF on the RLL
              continue;
            }
            ++lineNumber;
          } else { 
            logger.error(lineNumber, StageName, "E012", "");
            error = true;
            retry = false;
            buf = new StringBuilder();
            state = 1;
          }
          break;

        // start &
        case 17: 
          // '&' must be followed by h or H; the token text keeps the prefix, so &HFF gives HEX
          // "&HFF".
          if (c == 'h' || c == 'H') { 
            buf.Append(c);
            state = 18;
          } else {
            logger.error(lineNumber, StageName, "E013", "");
            retry = false;
            error = true;
            buf = new StringBuilder();
            state = 1;
          }
          break;

        // hexnumber
        case 18:
          if (isHexDigit(c)) {
            if (buf.Length >= TOKEN_MAX) continue;
            buf.Append(c);
          } else {
            t = new Token(buf.ToString(), Token.TokenAttr.HEX, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            retry = true;
            state = 1;
          }
          break;
        
        case 19: 
          // "?" is shorthand for the print keyword; the character after "?" is scanned again.
          buf.Append("print");
          t = new Token(buf.ToString(), Token.TokenAttr.KEYWORD, scanning_RLL ? 0 : lineNumber);
          Add(t);
          state = 1;
          buf = new StringBuilder();
          retry = true;
          break;

        // INLINE コメントブロックコメント
        case 21: // initial ' '
          // End of input inside a block comment returns at once without logging; buf still holds
          // the opening apostrophes, so the loop test would otherwise never end.
          if (c == '\'') {
            state = 22;
          } else if (charInt < 0) {
            sr.Close();
            return (!error);
          } else {
            state = 21;
          }
          break;
        case 22: // '''?
          if (c == '\'') {
            state = 1;
            buf = new StringBuilder();
          } else {
            state = 21;
          }
          break;

        // ATSTRING
        case 23: // @"
          // '@' then a quote opens a string that may span lines; '@' then a letter or digit starts
          // an identifier that keeps the '@'.
          if (c == '"') {
            state = 24;
            atStringLine = lineNumber;
          } else if (Char.IsLetter(c) || Char.IsDigit(c)) {
            buf.Append('@');
            buf.Append(c);
            state = 2;
          } else {
            state = 1;
            logger.error(lineNumber, StageName, "E014", "");
            retry = false;
            error = true;
            buf = new StringBuilder();
          }
          break;
        case 24: // c.f. state 12:
          if (c == '"') {
            state = 25;
          } else if (charInt < 0) {
            // The source ended before the closing quote.
            logger.error(atStringLine, StageName, "E014", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
          } else {
            buf.Append(c);
            // Line feeds inside @"..." stay in the string. They move the line count unless
            // scanning_RLL is on.
            if (c == LF && !scanning_RLL) {
                ++lineNumber;
              }
          }
          break;
        case 25: // '"'?
          // A doubled quote is one literal quote; the finished token carries atStringLine, the
          // line the string opened on.
          if (c == '"') {
            buf.Append('"');
            state = 24;
          } else {
            retry = true;
            state = 1;
            t = new Token(buf.ToString(), Token.TokenAttr.STRING, scanning_RLL ? 0 : atStringLine);
            Add(t);
            buf = new StringBuilder();
          }
          break;

        // START REGEX
        case 26: // unique delimiter by /
          // Inside a pattern a backslash keeps the next character, even '/', and only a line feed
          // is refused.
          if (c == '/') {
            state = 1;
            t = new Token(buf.ToString(), Token.TokenAttr.REGEX, scanning_RLL ? 0 : lineNumber);
            buf = new StringBuilder();
            retry = false;
          } else if (c == '\\') {
            buf.Append(c);
            state = 27;
          } else if (c == LF) { // inline regex not allowed
            // "syntax error"
            logger.error(lineNumber, StageName, "E014", "");
            state = 1;
            buf = new StringBuilder();
            retry = false;
          } else {
            buf.Append(c);
          }
          break;

        case 27: // escape sequence in regex
          if (c == LF) {
            // "syntax error"
            logger.error(lineNumber, StageName, "E014", "");
            state = 1;
            buf = new StringBuilder();
            retry = false;
            error = true;
          } else {
            buf.Append(c);
            state = 26;
          }
          break;
        
        case 28:
          // A following '=' joins the operator, so += and == are single tokens, while + alone
          // leaves the next character to be rescanned.
          if (c == '=') {
            buf.Append(c);
            retry = false;
          } else {
            retry = true;
          }

          t = new Token(buf.ToString(), Token.TokenAttr.OPERATOR, scanning_RLL ? 0 : lineNumber);
          Add(t);
          buf = new StringBuilder();
          state = 1;
          break;

        // shell
        case 29: // `
          // Backticks are not kept; the command text may span lines, which are not counted, an
          // unclosed command is an error at end of input, and a doubled backtick stands for one.
          if (c == '`') {
            state = 30;
          } else if (charInt < 0) {
            // The source ended before the closing backtick.
            logger.error(lineNumber, StageName, "E011", "");
            error = true;
            buf = new StringBuilder();
            state = 1;
          } else {
            buf.Append(c);
          }
          break;
        case 30: // '''?
          if (c == '`') {
            buf.Append('`');
            state = 29;
          } else {
            t = new Token(buf.ToString(), Token.TokenAttr.SHELL, scanning_RLL ? 0 : lineNumber);
            Add(t);
            buf = new StringBuilder();
            state = 1;
            retry = true;
          }
          break;

        }
      } while (charInt >= 0 || buf.Length != 0);

      sr.Close();

      return (!error);
    }

    private bool isKeyword(string t) {
      var exist =
        from str in keywords 
        where str.ToLower() == t.ToLower()
        select t;

      return exist.Count() != 0;
    }

    private bool isBlank(char c) {
      return (c == ' ' || c == TAB || c == CR);
    }

    private bool isHexDigit(char c) {
      if (Char.IsDigit(c)) return true;
      char cLow = Char.ToLower(c);
      if (cLow == 'a' || cLow == 'b' || cLow == 'c' || cLow == 'd' || cLow == 'e' || cLow == 'f') return true;
      return false;
    }

    private bool isOperator(char c) {
      foreach (char operator_ in operators) {
        if (c == operator_) return true;
      }
      return false;
    }

    // DELIMに等しい場合はtrue
    private bool isDelim(char c) {
      foreach (char delim in delims) {
        if (c == delim)
          return true;
      }
      return false;
    }

    // SOURCECODEのEND以降の文字を返す、これは組み込み命令が利用する
    public string ReadAfterEndString() {
      // Returns the source file's lines after the last line whose trimmed text starts with END in
      // any case, joined by LF; for the lines Print 1, End, x, y it returns x and y. With no such
      // line the whole file comes back, and a SourceFile naming no existing file gives an empty
      // string.
      if (!File.Exists(SourceFile)) 
        return "";
      string[] lines = File.ReadAllLines(SourceFile, Encoding.Default);

      var buf = new List<string>();
      // The scan runs from the bottom up and stops at the first match, so any line beginning with
      // END, such as End If, also counts as the boundary.
      for (int i=lines.Length-1; i>=0; --i) {
        if (lines[i].ToUpper().Trim().IndexOf("END") == 0)
          break;
        buf.Add(lines[i]);
      }

      buf.Reverse();

      string ret = string.Join("\n", buf); // remains '\r' at end of line
      return ret;
    }

    public override string ToString() {
      StringBuilder r = new StringBuilder();

      foreach (Token t in this) {
        r.Append(t.toString());
        r.Append("\n");
      }

      return r.ToString();
    }

  }
}
