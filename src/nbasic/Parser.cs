/*
 * Turns the scanner's token list into a list of statements, the Parser itself being that list.
 * apply walks the tokens with one index that it shares by reference with each Statement's own
 * apply. It adds an empty statement for each lone semicolon, and logs PA001 for a token that can't
 * start a statement, then skips past the next semicolon. It stops at the last token, after a
 * failed statement, or at trailing data after END.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text;

namespace nbasic
{
    /// <summary>
    /// Parser Class
    /// </summary>
    public class Parser : List<Statement>
    {
        // Stage name
        public const string StageName = "Parser";
        private LogClass logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="log"></param>
        public Parser(LogClass log)
        {
            logger = log;
        }

        /// <summary>
        /// Apply Parser
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        public bool apply(Scanner tokens)
        {
            // flag of error status
            bool error = false;

            // End
            bool end = false;

            // Get first token
            int ptr = 0;
            // The list must hold at least one token.
            Token token = tokens[ptr];

            // while (token != EOF)
            while (!end)
            {
                // Statement.apply moves ptr past what it consumes; when it fails, parsing stops at
                // once, unlike the PA001 case below, which resumes at the next statement.
                if (token.attr == Token.TokenAttr.ID || token.attr == Token.TokenAttr.KEYWORD || token.attr == Token.TokenAttr.NUM || token.attr == Token.TokenAttr.SHELL)
                {
                    var stmt = new Statement(logger, 0, Statement.StmtType.NOP, null,"");
                    if (stmt.apply(tokens, ref ptr))
                    {
                        Add(stmt);
                    }
                    else
                    {
                        end = true;
                        error = true;
                    }
                }
                else if (token.attr == Token.TokenAttr.DELIM && token.symbol.Equals(";"))
                {
                    var stmt = new Statement(logger, 0, Statement.StmtType.NOP, null, "");
                    Add(stmt);
                    ptr++;
                }
                else if (ptr >= 2 && (tokens[ptr - 1].symbol.Equals(";")) && (tokens[ptr - 2].attr == Token.TokenAttr.KEYWORD) && (tokens[ptr - 2].symbol.ToUpper().Equals("END")))
                {
                    // Continue to process a list because some data are a annotation data
                    logger.info(token.lineNo, StageName, "Some data exists after End statements.");
                    // Example: tokens END, then ;, then a token of another kind at index 2 reach
                    // this branch and end parsing without an error.
                    end = true;
                }
                else
                {
                    // error stays set but parsing goes on, so every such token in the input is
                    // reported in one pass.
                    logger.error(token.lineNo, StageName, "PA001", "");
                    error = true;
                    //* Error recovery
                    while (!(tokens[ptr].symbol.Equals(";")))
                    {
                        ptr++;
                    }
                    ptr++;
                }

                // The last token is never taken as the start of a statement, so reaching Count-1
                // ends the loop; a ';' at the current position is stepped over first.
                if (ptr < tokens.Count-1)
                {
                    if (tokens[ptr].symbol == ";")
                    {
                        ptr++;
                    }
                    token = tokens[ptr];
                }
                else
                {
                    end = true;
                }

            }

            return !error;
        }

        /// <summary>
        /// Convert to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (Statement item in this)
            {

                // Statements are joined with no separator between them.
                builder.Append(item);
            }
            return builder.ToString();
            
        }

    }
}
