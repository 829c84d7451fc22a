using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace nbasic
{
    /// <summary>
    /// PreProcessor
    /// </summary>
    public class PreProcessor
    {
        // Environmet verios name to include path
        public const string includePathName="INCLUDE_BASIC";

        // Stage name
        public const string StageName = "PreProcessor";
        private LogClass logger;

        // Register list
        private Dictionary<string, string> symbols;
        /// <summary>
        /// Counts main-file lines read and numbers the log entries; included lines are not counted,
        /// so their warnings carry the #include line's number. Neither this nor error is reset by
        /// apply.
        /// </summary>
        private int lineNo;
        private bool error;
        private List<string> history;
        // #if nesting: the skip state outside each open #if
        private Stack<bool> ifStack;
        private bool skip;

        public Dictionary<string, string> pragmaOptions;

        // Constructor
        public PreProcessor(LogClass log,string []defines=null)
        {
            logger = log;
            pragmaOptions = new Dictionary<string, string>();
            symbols = new Dictionary<string, string>();
            if (defines != null)
            {
                // Each define starts with an empty value, so it counts for #if but never replaces
                // text; a name given twice makes Add throw.
                for (int i = 0; i < defines.Length; i++)
                {
                    symbols.Add(defines[i], "");
                }
            }
        }

        // Launch pre-processor
        public bool apply(string srcFile, string ppFile)
        {
            // Symbols are copied here, so names passed to the constructor as defines reach #if.
            symbols = new Dictionary<string, string>(symbols);
            history = new List<string>();
            ifStack = new Stack<bool>();
            // Matches optional blanks, '#', a word character and at least one more character, so a
            // two-character line such as #x is copied as ordinary text.
            Regex sharpRegx = new Regex(@"^\s*#\w.+");
            // Split by whitespace
            Regex splitRegx = new Regex(@"\s+");
            try
            {
                string line = "";
                // Read by Line and   Write by Line
                using (StreamReader reader = new StreamReader(srcFile, System.Text.Encoding.Default))
                using (StreamWriter writer = new StreamWriter(ppFile, false, System.Text.Encoding.Default))
                {
                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                        lineNo++;
                        if (sharpRegx.IsMatch(line))
                        {
                            string[] parts = splitRegx.Split(line);
                            // Leading blanks make parts[0] empty, so an indented directive falls
                            // to the default case: "  #define X" splits into "", "#define", "X"
                            // and draws W001, which is logged even inside dropped blocks.
                            switch (parts[0])
                            {
                                case "#define":
                                    if (!skip) registerSymbol(parts);
                                    break;
                                case "#undef":
                                    if (!skip) unRegisterSymbol(parts);
                                    break;
                                case "#include":
                                    if (!skip) includeFile(parts, writer);
                                    break;
                                case "#if":
                                    // Lines up to #else or #endif are dropped unless the symbol
                                    // is defined; parts[1] throws when the directive has no
                                    // argument.
                                    ifStack.Push(skip); skip = skip || !symbols.ContainsKey(parts[1]);
                                    break;
                                case "#else":
                                    // #else flips the branch only when the enclosing block is
                                    // live. Example: with the outer block live (false), #if on an
                                    // undefined name gives skip true; #else then gives false ||
                                    // !true = false, so the else lines are kept.
                                    skip = ifStack.Peek() || !skip;
                                    break;
                                case "#pragma":
                                    if (!skip) pragmaOption(parts,writer);
                                    break;
                                case "#endif":
                                    skip = ifStack.Pop();
                                    break;
                                default:
                                    logger.warn(lineNo, StageName, "W001", "");
                                    break;
                            }
                            writer.WriteLine("'"+line);
                        }
                        else
                        {
                            // A dropped line is copied out as a comment, like a directive.
                            writer.WriteLine(skip ? "'" + line : replaceSymbols(line));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // error exception
                logger.error(lineNo, StageName, "E001", e.Message);
                error = true;
            }
            return !error;
        }

        // Register define
        private void registerSymbol(string[] parts)
        {
            // Only #define NAME or #define NAME VALUE is taken, and other lengths are ignored
            // without a message. A name already defined keeps its first value, and a value can't
            // contain blanks because the line is split on them.
            if (parts.Length == 2)
            {
                if (!symbols.ContainsKey(parts[1]))
                {
                    symbols.Add(parts[1], "");
                    history.Add("#define " + parts[1]);
                }
            }
            else if(parts.Length==3)
            {
                if (!symbols.ContainsKey(parts[1]))
                {
                    symbols.Add(parts[1], parts[2]);
                    history.Add("#define " + parts[1] + " " + parts[2]);
                }
            }
        }

        // UnRegister define
        private void unRegisterSymbol(string[] parts)
        {
            // Too few parts, or a name that isn't defined, is ignored.
            if (parts.Length < 2)
            {
                return; ;
            }
            if (symbols.ContainsKey(parts[1]))
            {
                symbols.Remove(parts[1]);
                history.Add("#undef "+parts[1]);
            }
        }

        // Replace symbols
        private string replaceSymbols(string line)
        {
            string result = line;
            // Each symbol with a value replaces the whole word NAME; empty-valued symbols are
            // skipped.
            foreach (string item in symbols.Keys)
            {
                if (symbols[item] != "")
                {
                    // Regex.Replace reads the value as replacement text, so a $ in it acts as a
                    // substitution token. Example: after #define MAX 10, "X = MAX" becomes "X =
                    // 10", while "MAXI" is left as is.
                    result = Regex.Replace(result, @"\b" + Regex.Escape(item) + @"\b", symbols[item]);
                }
            }
            return result;          
        }

        // Insert a external file
        private void includeFile(string[] parts, StreamWriter writer)
        {
            // # line
            Regex sharpRegx = new Regex(@"^\s*#\w.+");
            var table = Environment.GetEnvironmentVariables();
            string includePath = "";
            if (table.Contains(includePathName))
            {
                includePath = (string)table[includePathName];
            }

            // Strips the first and last characters, the brackets or quotes; a one-character
            // argument makes Substring throw, and apply's catch logs that as E001.
            string path = parts[1].Substring(1,parts[1].Length-2);
            Regex angleRegx= new Regex(@"^<.+>$");
            Regex doubleQuartRegx = new Regex("^\".+\"$");
            if (angleRegx.IsMatch(parts[1]))
            {
                // Example: #include <std.bas> with INCLUDE_BASIC=/lib reads /lib/std.bas; with the
                // variable unset, the path begins with the separator alone. A quoted name is used
                // as given, relative to the current directory.
                path = includePath + System.IO.Path.DirectorySeparatorChar + path;
            }
            else if (!doubleQuartRegx.IsMatch(parts[1]))
            {
                logger.error(lineNo,StageName,"E002");
                error = true;
                return;
            }
            history.Add("#include " + path);
            try {
                // Include file
                using (StreamReader reader = new StreamReader(path, System.Text.Encoding.Default))
                {
                    // print header
                    string line="";
                    // The output gains a header, the file's lines and a footer before the
                    // directive's own comment line, so later output lines no longer match source
                    // line numbers.
                    writer.WriteLine("'<< #include " + path);

                    while (!reader.EndOfStream)
                    {
                        line = reader.ReadLine();
                    
                        // Directives inside an included file are not run but commented out with
                        // W002, so a nested #include is not followed; symbol replacement is not
                        // applied to included lines either.
                        if (sharpRegx.IsMatch(line))
                        {
                            logger.warn(lineNo, StageName, "W002", "");
                            writer.WriteLine("'"+line);
                        }
                        else
                        {
                            writer.WriteLine(line);
                        }
                    }
                    // print footer
                    writer.WriteLine("'<< end #include");
                }
            }
            catch (System.IO.IOException e)
            {
                // error is not set, so apply still succeeds.
                logger.error(lineNo, StageName, "E004", e.Message);
            }
        }

        private void  pragmaOption(string[] parts, System.IO.StreamWriter writer)
        {
            string key = parts[1].ToLower();
            string option = "";
            if (parts.Length == 2)
            {
                history.Add("#pragma " + parts[1]);
            }
            else if (parts.Length == 3)
            {
                option = parts[2];
                history.Add("#pragma " + parts[1] + " " + parts[2]);
            }
            else
            {
                // After E003 the switch below still runs, with option left empty.
                logger.error(lineNo, StageName, "E003", "");
                error = true;
            }
            switch (key)
            {
                case "stdlib":
                    // Standard Library Option: the assignment is written in front of the directive's
                    // comment on the same line, so line numbers still match the source.
                    if (option == "no")
                    {
                        pragmaOptions.Add("stdlib", "no");
                        writer.Write("$Stdlib = False ");
                    }
                    else if (option == "yes")
                    {
                        pragmaOptions.Add("stdlib", "yes");
                        writer.Write("$Stdlib = True ");
                    }
                    else
                    {
                        writer.Write("$Stdlib = True ");
                        logger.warn(lineNo, StageName, "W003", "");
                    }
                    break;
                // timeout and unknown keys leave only their history entry.
                case "timeout":
                    break;
                default:
                    break;
            }
        }

        //ToString
        public override string ToString()
        {

            // One line per directive recorded in history, in source order.
            return  string.Join("\n", history.ToArray());
        }
    }
}
