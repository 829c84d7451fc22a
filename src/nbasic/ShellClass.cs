using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace nbasic {
  public class ShellClass {
    public class CommandToken {
      public bool nbVar;
      public bool bArgs;
      public string cmdToken;

      public CommandToken(string ct, bool nb, bool arg) {
        nbVar = nb;
        cmdToken = ct;
        bArgs = arg;
      }

    }


    public List<CommandToken> Symbols;
    private MatchCollection nbMatches;

    public bool Simple {
      get; set;
    }

    private string cmd;
    public string Stdin;
    public bool StdinIsSymbol;

    // on '`'
    public ShellClass(string cmd) {
      this.cmd = cmd.Trim();
      Symbols = new List<CommandToken>();
      Simple = false;
      Stdin = "";
      StdinIsSymbol = false;

      // A $name; reference marks the command as not simple. The match is greedy up to the last
      // ";".
      Regex regex = new Regex(@"\$.+;");
      nbMatches = regex.Matches(cmd);

      if (nbMatches.Count == 0) {
        Simple = true;
        return;
      }

      newSymbols();

    }

    /// <summary>
    /// This splits the command into literal and $var; parts. A part that follows a space is marked
    /// as an argument; one directly after another part is not.
    /// </summary>
    private void newSymbols() {

      int i = 0, state = 0;
      StringBuilder buf = new StringBuilder();

      bool args = false;

      while (true) {
        char c = cmd[i];

        // The first space ends the command name, as a space ends any part that directly follows
        // another; the part after the space is an argument.
        if (!args && c == ' ') {
            if (buf.Length > 0) {
              Symbols.Add(new CommandToken(
                buf.ToString().Trim(), false, args
              ));
              buf = new StringBuilder();
              state = 0;
            }
            args = true;
        }

        switch (state) {
        case 0:
          if (c.Equals('$')) {
            state = 2;
            ++i;
          } else if (c.Equals(' ')) {
            state = 0;
            ++i;
          } else {
            state = 1;
          }

          if (i >= cmd.Length)
            goto end;

          break;

        case 1:
          buf.Append(c);

          if (++i >= cmd.Length)
            goto end;

          c = cmd[i];

          if (c.Equals('$')) {
            if (buf.Length > 0) {
              Symbols.Add(new CommandToken(
                buf.ToString().Trim(), false, args
              ));
              args = buf.ToString().EndsWith(" ");
              buf = new StringBuilder();
            }
            state = 2;
            if (++i >= cmd.Length)
              goto end;
          }
          break;
        case 2:
          if (c.Equals(';')) {
            Symbols.Add(new CommandToken(
              buf.ToString(), true, args
            ));
            args = false;
            buf = new StringBuilder();
            if (++i >= cmd.Length)
              goto end;
            state = 0;
          } else {
            buf.Append(c);
            if (++i >= cmd.Length)
              goto end;
          }
          break;
        }

      }

// Any text still in the buffer, including an unterminated $var, is kept as a literal part.
end:

      // REST OF CHARs
      if (buf.Length > 0) {
        Symbols.Add(new CommandToken(
          buf.ToString(), false, args
        ));
      }
    }

    /// <summary>
    /// Argument parts get their leading space back so that joining them rebuilds the command line.
    /// Variables are loaded with Ldl, literals and a variable's space with Ldc.
    /// </summary>
    public Instruction[]toILInst() {
      List<Instruction> tokens = new List<Instruction>();

      foreach (CommandToken token in Symbols) {
        string opt = "";
        if (token.bArgs) opt = " ";

        if (token.nbVar) {
          if (opt != "")
            tokens.Add(Instruction.Ldc(new object[]{opt}));
          tokens.Add(Instruction.Ldl(new object[]{token.cmdToken}));
        } else {
          tokens.Add(Instruction.Ldc(new object[]{opt + token.cmdToken}));
        }

      }

      return tokens.ToArray();
    }

    public override string ToString() {
      return cmd;
    }

  }
}
