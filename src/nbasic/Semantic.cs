/*
 * Holds a logger and a stage name; apply accepts any instruction list unexamined and always
 * returns true.
 */
using System.Collections.Generic;

namespace nbasic {
  public class Semantic {
    public const string StageName = "Semantic";
    private LogClass logger = null;

    public Semantic(LogClass log) {
      logger = log;
    }

    // Instruction[] を審査する
    public bool apply(List<Instruction> il) {
      return true;
    }

    public override string ToString() {
      return StageName;
    }
  
  }
}
