using System;
using System.Collections.Generic;
using System.Text;

namespace nbasic
{
    /// <summary>
    /// The statements of one body (an If branch, a loop, a Sub, a Class...), one nesting level
    /// deeper than the statement that owns it.
    /// </summary>
    [Serializable]
    public class Block : List<Statement>
    {
        [NonSerialized]
        private LogClass logger;
        public Statement.StmtType type;         // the owner's type: the parent of the statements
        public string parentName;               // the class or module the statements belong to
        public int level;                       // the owner's level
        public string name;
        public object info;                     // "CATCH" or "FINALLY" on the blocks of Try

        public Block(LogClass log, Statement.StmtType type, string parentName, int level, Factor.ParamList plist, string name)
        {
            logger = log;
            // A constructor's statements are those of a method.
            this.type = type == Statement.StmtType.CONSTRUCTOR ? Statement.StmtType.METHOD_F : type;
            this.level = level;
            this.name = name;
            // Members of a class or module are named after it; other bodies pass on their owner's.
            this.parentName = (type == Statement.StmtType.CLASS || type == Statement.StmtType.MODULE) ? name : (parentName ?? "");
        }

        /// <summary>
        /// The body of an anonymous Sub or Function: "{ ... }" or up to "End Sub" / "End Function".
        /// ptr is left on the ";" after the closer.
        /// </summary>
        public bool apply(Scanner tokens, ref int ptr, bool isFunction)
        {
            string closer = isFunction ? "End Function" : "End Sub";
            if (tokens[ptr].symbol == "{")
            {
                ptr++;
                closer = "}";
            }
            int start = ptr;
            int found = apply(tokens, ref ptr, closer);
            if (found == -1)
            {
                logger.error(tokens[start].lineNo, "Parser", "ST018", closer);
            }
            if (found < 0)
            {
                return false;
            }
            ptr += closer.Split(' ').Length;
            return true;
        }

        /// <summary>
        /// Reads statements up to a line that starts with one of the closers ("End If", "Else",
        /// "End" alone...) and leaves ptr on it. Returns the index of the closer found, -1 when the
        /// block is not closed, or -2 when a statement failed (it has logged its own error).
        /// </summary>
        public int apply(Scanner tokens, ref int ptr, params string[] closers)
        {
            while (true)
            {
                while (ptr < tokens.Count - 1 && tokens[ptr].symbol == ";" && tokens[ptr].attr == Token.TokenAttr.DELIM)
                {
                    ptr++;
                }
                if (ptr >= tokens.Count - 1)
                {
                    return -1;
                }
                for (int i = 0; i < closers.Length; i++)
                {
                    if (Statement.isWords(tokens, ptr, closers[i]))
                    {
                        return i;
                    }
                }
                if (Statement.isCloser(tokens, ptr))
                {
                    return -1;
                }
                var stmt = new Statement(logger, level + 1, Statement.StmtType.NOP, type, parentName);
                if (!stmt.apply(tokens, ref ptr))
                {
                    return -2;
                }
                Add(stmt);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            if (info != null)
            {
                sb.Append("\n Block: " + info);
            }
            foreach (Statement stmt in this)
            {
                sb.Append(stmt);
            }
            return sb.ToString();
        }
    }
}
