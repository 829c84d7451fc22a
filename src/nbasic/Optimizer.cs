/*
 * Optimizer stage over the instruction list: it keeps the log and the chosen Option, and apply
 * returns true for every option without changing il.
 */
using System;
using System.Collections.Generic;


namespace nbasic
{
    public class Optimizer : List<Instruction>
    {
        // Stage name
        public const string StageName = "Optimizer";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="log"></param>
        public Optimizer(LogClass log,Option opt)
        {
            logger = log;
            option = opt;
        }

        //* Optimizer
        // Log class
        LogClass logger;

        // Optimize option
        Option option;

        public enum Option 
        { 
            NONE, 
            FAST,
            SIZE
        }

        /// <summary>
        /// Both paths return true, so this stage reports no failure to its caller.
        /// </summary>
        public bool apply(List<Instruction> il)
        {
            if (option == Option.NONE)
            {
                return true;
            }
            return true;
        }


        /// <summary>
        /// Convert to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return StageName;
        }
    }
}
