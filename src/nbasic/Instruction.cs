using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nbasic
{
    /// <summary>
    /// Represents one bytecode instruction: an opcode byte, an optional operand array and the
    /// source line it came from. It is marked serializable, so every object placed in operand must
    /// itself be serializable for a compiled program holding it to be serialized.
    /// </summary>
    [Serializable]
    public class Instruction
    {
        /// <summary>
        /// Holds one of the opcode constants below. An unrecognised value is still stored and shows
        /// as "UNDEFINED" in listings.
        /// </summary>
        public byte code;
        /// <summary>
        /// May be null, which means the instruction takes no operands. The factories store the
        /// caller's array as given, so a caller that edits its array later also changes this
        /// instruction.
        /// </summary>
        public object[] operand;
        /// <summary>
        /// A value of -1 means no source line was recorded. Most factories default to it.
        /// </summary>
        public int lineNo;
        /// <summary>
        /// Set to false by every constructor that takes arguments, and dup never carries it across,
        /// so a breakpoint is always set on an instruction after it is built.
        /// </summary>
        public bool breakPoint;

        /// <summary>
        /// Opcode values must each fit in a byte, because they are used as byte keys in getMnemonic
        /// and getCode. Those constant conversions compile only while every value is between 0 and
        /// 255. Each value must also be unique; two opcodes sharing a value would overwrite each
        /// other in the mnemonic table.
        /// </summary>
        public const int NOP = 0x00;
        public const int LDC = 0x16;
        public const int GETOBJ = 0x17;
        public const int SETOBJ = 0x18;
        public const int LDL = 0x11;
        public const int STL = 0x13;
        public const int LDS = 0x7E;
        public const int SETS = 0x78;
        public const int SETL = 0x79;
        public const int STS = 0x7D;
        public const int STB = 0x12;
        public const int PEEKS = 0x75;
        public const int PEEKL = 0x74;
        public const int EMPTY = 0x73;
        public const int XCHG = 0x19;
        public const int ADD = 0x58;
        public const int SUB = 0x59;
        public const int MUL = 0x5A;
        public const int DIV = 0x5B;
        public const int REM = 0x5D;
        public const int AND = 0x5F;
        public const int OR = 0x60;
        public const int XOR = 0x61;
        public const int NEG = 0x65;
        public const int NOT = 0x66;
        public const int CMP = 0x62;
        public const int BR = 0x2B;
        public const int BTR = 0x35;
        public const int BFA = 0x32;
        public const int BEQ = 0x2E;
        public const int BNE = 0x33;
        public const int BLT = 0x3F;
        public const int BLE = 0x36;
        public const int BGT = 0x3D;
        public const int BGE = 0x2F;
        public const int CALL = 0x28;
        public const int BRS = 0x29;
        public const int BRR = 0x2C;
        public const int CLS = 0x40;
        public const int RET = 0x2A;
        public const int THROW = 0x7A;
        public const int ENTER = 0x7B;
        public const int LEAVE = 0x7C;
        public const int GSYM = 0xF0;
        public const int LSYM = 0xF1;
        public const int COLL = 0xF7;
        public const int ENUM = 0xFA;
        public const int SHELL = 0xF8;
        public const int INVOKE = 0xF9;
        public const int SYSCALL = 0xF6;
        public const int CONVERT = 0x77;

        public Instruction()
        {
        }

        /// <summary>
        /// Takes ownership of ope without copying it. A null ope produces an instruction with no
        /// operands.
        /// </summary>
        public Instruction(byte opr, object[] ope, int lineNo = -1)
        {
            this.code = opr;
            this.operand = ope;
            this.lineNo = lineNo;
            this.breakPoint = false;
        }

        /// <summary>
        /// Builds a NOP, since code 0 equals NOP, with n empty operand slots for the caller to
        /// fill. A zero or negative n leaves operand null rather than creating an empty array,
        /// which keeps "no operands" with a single meaning.
        /// </summary>
        public Instruction(int n, int lineNo = -1)
        {
            this.code = 0;
            if (n <= 0)
            {
                this.operand = null;
            }
            else
            {
                this.operand = new object[n];
            }
            this.lineNo = lineNo;
            this.breakPoint = false;
        }

        /// <summary>
        /// Returns a copy whose operand array is new, while the operand objects themselves are
        /// shared with the source. Mutating a shared operand object therefore affects both
        /// instructions. The breakPoint flag is not copied and starts false.
        /// </summary>
        public Instruction dup()
        {
            object[] ope = null;
            if (this.operand != null)
            {
                // An empty operand array is copied as null, so a copy never holds a zero-length
                // array.
                if (this.operand.Length > 0)
                {
                    ope = new object[this.operand.Length];
                    for (int i = 0; i < this.operand.Length; i++)
                    {
                        ope[i] = this.operand[i];
                    }
                }
            }
            return new Instruction(this.code, ope, this.lineNo);
        }

        /// <summary>
        /// Maps an opcode to its mnemonic for listings. Any code missing from the table returns
        /// "UNDEFINED" instead of throwing, so ToString can always render an instruction. The table
        /// must list the same opcodes as getCode for the two lookups to round-trip.
        /// </summary>
        public string getMnemonic(byte code)
        {
            // The table is rebuilt on every call. Each key is converted from an int constant to a
            // byte, which compiles because the values fit in a byte.
            Dictionary<byte, string> mn = new Dictionary<byte, string>();
            mn[NOP] = "NOP";
            mn[ADD] = "ADD";
            mn[SUB] = "SUB";
            mn[MUL] = "MUL";
            mn[DIV] = "DIV";
            mn[REM] = "REM";
            mn[AND] = "AND";
            mn[OR] = "OR";
            mn[XOR] = "XOR";
            mn[NEG] = "NEG";
            mn[NOT] = "NOT";
            mn[CMP] = "CMP";
            mn[LDC] = "LDC";
            mn[LDL] = "LDL";
            mn[LDS] = "LDS";
            mn[SETS] = "SETS";
            mn[SETL] = "SETL";
            mn[STL] = "STL";
            mn[STS] = "STS";
            mn[STB] = "STB";
            mn[PEEKS] = "PEEKS";
            mn[PEEKL] = "PEEKL";
            mn[EMPTY] = "EMPTY";
            mn[XCHG] = "XCHG";
            mn[BR] = "BR";
            mn[BRR] = "BRR";
            mn[BTR] = "BTR";
            mn[BFA] = "BFA";
            mn[BEQ] = "BEQ";
            mn[BNE] = "BNE";
            mn[BLT] = "BLT";
            mn[BLE] = "BLE";
            mn[BGT] = "BGT";
            mn[BGE] = "BGE";
            mn[CALL] = "CALL";
            mn[BRS] = "BRS";
            mn[CLS] = "CLS";
            mn[RET] = "RET";
            mn[THROW] = "THROW";
            mn[ENTER] = "ENTER";
            mn[LEAVE] = "LEAVE";
            mn[GSYM] = "GSYM";
            mn[LSYM] = "LSYM";
            mn[SYSCALL] = "SYSCALL";
            mn[COLL] = "COLL";
            mn[SHELL] = "SHELL";
            mn[INVOKE] = "INVOKE";
            mn[ENUM] = "ENUM";
            mn[CONVERT] = "CONVERT";
            mn[GETOBJ] = "GETOBJ";
            mn[SETOBJ] = "SETOBJ";

            if (mn.ContainsKey(code))
            {
                return mn[code];
            }
            else
            {
                return "UNDEFINED";
            }
        }

        /// <summary>
        /// Maps a mnemonic back to its opcode. Matching is exact and case-sensitive, so "add" does
        /// not match "ADD". An unknown mnemonic yields 0, which is the value of NOP. A null mn
        /// makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static byte getCode(string mn)
        {
            Dictionary<string, byte> mnemonics = new Dictionary<string, byte>();
            mnemonics["NOP"] = NOP;
            mnemonics["ADD"] = ADD;
            mnemonics["SUB"] = SUB;
            mnemonics["MUL"] = MUL;
            mnemonics["DIV"] = DIV;
            mnemonics["REM"] = REM;
            mnemonics["AND"] = AND;
            mnemonics["OR"] = OR;
            mnemonics["XOR"] = XOR;
            mnemonics["NEG"] = NEG;
            mnemonics["NOT"] = NOT;
            mnemonics["CMP"] = CMP;
            mnemonics["LDC"] = LDC;
            mnemonics["LDL"] = LDL;
            mnemonics["LDS"] = LDS;
            mnemonics["SETS"] = SETS;
            mnemonics["SETL"] = SETL;
            mnemonics["STL"] = STL;
            mnemonics["STS"] = STS;
            mnemonics["STB"] = STB;
            mnemonics["PEEKS"] = PEEKS;
            mnemonics["PEEKL"] = PEEKL;
            mnemonics["EMPTY"] = EMPTY;
            mnemonics["XCHG"] = XCHG;
            mnemonics["BR"] = BR;
            mnemonics["BRR"] = BRR;
            mnemonics["BTR"] = BTR;
            mnemonics["BFA"] = BFA;
            mnemonics["BEQ"] = BEQ;
            mnemonics["BNE"] = BNE;
            mnemonics["BLT"] = BLT;
            mnemonics["BLE"] = BLE;
            mnemonics["BGT"] = BGT;
            mnemonics["BGE"] = BGE;
            mnemonics["CALL"] = CALL;
            mnemonics["BRS"] = BRS;
            mnemonics["CLS"] = CLS;
            mnemonics["RET"] = RET;
            mnemonics["THROW"] = THROW;
            mnemonics["ENTER"] = ENTER;
            mnemonics["LEAVE"] = LEAVE;
            mnemonics["GSYM"] = GSYM;
            mnemonics["LSYM"] = LSYM;
            mnemonics["SYSCALL"] = SYSCALL;
            mnemonics["COLL"] = COLL;
            mnemonics["SHELL"] = SHELL;
            mnemonics["INVOKE"] = INVOKE;
            mnemonics["ENUM"] = ENUM;
            mnemonics["CONVERT"] = CONVERT;
            mnemonics["GETOBJ"] = GETOBJ;
            mnemonics["SETOBJ"] = SETOBJ;

            if (mnemonics.ContainsKey(mn))
            {
                return mnemonics[mn];
            }
            else
            {
                // The value 0 here is the same value that NOP carries.
                return 0;
            }
        }

        /// <summary>
        /// generate No-operation instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Nop(int lineNo = -1)
        {
            // This calls the int constructor with n = 0, so operand is null and code is 0, which
            // equals NOP.
            return new Instruction(NOP, lineNo);
        }

        /// <summary>
        /// generate "ADD" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Add(int lineNo = -1)
        {
            // Arithmetic and logic instructions carry no operands; their inputs are not encoded in
            // the instruction itself.
            return new Instruction(ADD, null, lineNo);
        }

        /// <summary>
        /// generate "SUB" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Sub(int lineNo = -1)
        {
            return new Instruction(SUB, null, lineNo);
        }

        /// <summary>
        /// generate "MUL" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Mul(int lineNo = -1)
        {
            return new Instruction(MUL, null, lineNo);
        }

        /// <summary>
        /// generate "DIV" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Div(int lineNo = -1)
        {
            return new Instruction(DIV, null, lineNo);
        }

        /// <summary>
        /// generate "REM" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Rem(int lineNo = -1)
        {
            return new Instruction(REM, null, lineNo);
        }

        /// <summary>
        /// generate "AND" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction And(int lineNo = -1)
        {
            return new Instruction(AND, null, lineNo);
        }

        /// <summary>
        /// generate "OR" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Or(int lineNo = -1)
        {
            return new Instruction(OR, null, lineNo);
        }

        /// <summary>
        /// generate "XOR" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Xor(int lineNo = -1)
        {
            return new Instruction(XOR, null, lineNo);
        }

        /// <summary>
        /// generate "NOT" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Not(int lineNo = -1)
        {
            return new Instruction(NOT, null, lineNo);
        }

        /// <summary>
        /// generate "NEG" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Neg(int lineNo = -1)
        {
            return new Instruction(NEG, null, lineNo);
        }

        /// <summary>
        /// generate "CMP" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Cmp(object[] operand, int lineNo = -1)
        {
            // The operand array is stored unchanged; its layout is decided by whatever reads CMP.
            return new Instruction(CMP, operand, lineNo);
        }

        /// <summary>
        /// generate "BR" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Br(int addr, int lineNo = -1)
        {
            // The branch target is boxed as an int in a one-element array. Whatever reads this
            // operand must expect a boxed int, not a Factor or a string.
            return new Instruction(BR, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BR" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Br(object[] operand, int lineNo = -1)
        {
            // This overload stores any operand layout the caller supplies, such as a target that
            // is not yet resolved to an int.
            return new Instruction(BR, operand, lineNo);
        }

        /// <summary>
        /// generate "BTR" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Btr(object[] operand, int lineNo = -1)
        {
            return new Instruction(BTR, operand, lineNo);
        }

        /// <summary>
        /// generate "BTR" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Btr(int addr, int lineNo = -1)
        {
            // The same one-element boxed-int layout as Br(int) is used here.
            return new Instruction(BTR, new object[] { addr}, lineNo);
        }

        /// <summary>
        /// generate "BFA" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bfa(int addr, int lineNo = -1)
        {
            return new Instruction(BFA, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BFA" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bfa(object[] operand, int lineNo = -1)
        {
            return new Instruction(BFA, operand, lineNo);
        }

        /// <summary>
        /// generate "BEQ" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Beq(int addr, int lineNo = -1)
        {
            return new Instruction(BEQ, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BEQ" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Beq(object[] operand, int lineNo = -1)
        {
            return new Instruction(BEQ, operand, lineNo);
        }

        /// <summary>
        /// generate "BNE" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bne(int addr, int lineNo = -1)
        {
            return new Instruction(BNE, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BNE" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bne(object[] operand, int lineNo = -1)
        {
            return new Instruction(BNE, operand, lineNo);
        }

        /// <summary>
        /// generate "BLT" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Blt(int addr, int lineNo = -1)
        {
            return new Instruction(BLT, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BLT" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Blt(object[] operand, int lineNo = -1)
        {
            return new Instruction(BLT, operand, lineNo);
        }

        /// <summary>
        /// generate "BLE" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ble(int addr, int lineNo = -1)
        {
            return new Instruction(BLE, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BLE" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ble(object[] operand, int lineNo = -1)
        {
            return new Instruction(BLE, operand, lineNo);
        }

        /// <summary>
        /// generate "BGT" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bgt(int addr, int lineNo = -1)
        {
            return new Instruction(BGT, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BGT" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bgt(object[] operand, int lineNo = -1)
        {
            return new Instruction(BGT, operand, lineNo);
        }

        /// <summary>
        /// generate "BGE" instruction.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bge(int addr, int lineNo = -1)
        {
            return new Instruction(BGE, new object[] { addr }, lineNo);
        }

        /// <summary>
        /// generate "BGE" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Bge(object[] operand, int lineNo = -1)
        {
            return new Instruction(BGE, operand, lineNo);
        }

        /// <summary>
        /// generate "RET" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ret(int lineNo = -1)
        {
            return new Instruction(RET, null, lineNo);
        }

        /// <summary>
        /// generate "THROW" instruction.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Throw(int code = -1, int lineNo = -1)
        {
            // The default code of -1 still produces a one-element operand, so THROW built through
            // this overload always has exactly one operand.
            return new Instruction(THROW, new object[] { code }, lineNo);
        }

        /// <summary>
        /// generate "THROW" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Throw(object[] operand, int lineNo = -1)
        {
            return new Instruction(THROW, operand, lineNo);
        }

        /// <summary>
        /// generate "BRS" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Brs(object[] operand, int lineNo = -1)
        {
            return new Instruction(BRS, operand, lineNo);
        }

        /// <summary>
        /// generate "BRR" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Brr(object[] operand, int lineNo = -1)
        {
            return new Instruction(BRR, operand, lineNo);
        }

        /// <summary>
        /// generate "CLS" instruction.
        /// </summary>
        /// <param name="n"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Cls(int n = 0, int lineNo = -1)
        {
            // A zero or negative count means no operand, so operand is null rather than holding a
            // zero or negative value. For example, Cls() gives no operand and Cls(3) gives { 3 }.
            if (n <= 0)
            {
                return new Instruction(CLS, null, lineNo);
            }
            else
            {
                return new Instruction(CLS, new object[] { n }, lineNo);
            }
        }

        /// <summary>
        /// generate "CALL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Call(object[] operand, int lineNo = -1)
        {
            return new Instruction(CALL, operand, lineNo);
        }

        /// <summary>
        /// generate "INVOKE" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Invoke(object[] operand, int lineNo = -1)
        {
            return new Instruction(INVOKE, operand, lineNo);
        }

        /// <summary>
        /// generate "CONVERT" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Convert(object[] operand, int lineNo = -1)
        {
            return new Instruction(CONVERT, operand, lineNo);
        }

        /// <summary>
        /// generate "ENTER" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Enter(int lineNo = -1)
        {
            return new Instruction(ENTER, null, lineNo);
        }

        /// <summary>
        /// generate "LEAVE" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Leave(int lineNo = -1)
        {
            return new Instruction(LEAVE, null, lineNo);
        }

        /// <summary>
        /// generate "LEAVE" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Leave(Object[] operand, int lineNo = -1)
        {
            return new Instruction(LEAVE, operand, lineNo);
        }


        /// <summary>
        /// generate "LDC" instruction.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ldc(object value, int lineNo = -1)
        {
            // Wraps a single constant as the only operand. Passing an object[] picks the other
            // overload, because it is the more specific match. To load an array as one constant,
            // cast it to object first.
            return new Instruction(LDC, new object[] { value }, lineNo);
        }

        /// <summary>
        /// generate "LDC" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ldc(object[] operand, int lineNo = -1)
        {
            return new Instruction(LDC, operand, lineNo);
        }

        /// <summary>
        /// generate "LDL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Ldl(object[] operand, int lineNo = -1)
        {
            return new Instruction(LDL, operand, lineNo);
        }

        /// <summary>
        /// generate "LDS" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Lds(object[] operand, int lineNo = -1)
        {
            return new Instruction(LDS, operand, lineNo);
        }

        /// <summary>
        /// generate "STL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Stl(object[] operand, int lineNo = -1 )
        {
            return new Instruction(STL, operand, lineNo);
        }

        /// <summary>
        /// generate "STB" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Stb(object[] operand, int lineNo = -1)
        {
            return new Instruction(STB, operand, lineNo);
        }

        /// <summary>
        /// generate "PEEKL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Peekl(object[] operand, int lineNo = -1)
        {
            return new Instruction(PEEKL, operand, lineNo);
        }

        /// <summary>
        /// generate "PEEKS" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Peeks(object[] operand, int lineNo = -1)
        {
            return new Instruction(PEEKS, operand, lineNo);
        }

        /// <summary>
        /// generate "EMPTY" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Empty(object[] operand, int lineNo = -1)
        {
            return new Instruction(EMPTY, operand, lineNo);
        }

        /// <summary>
        /// generate "XCHG" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Xchg(int lineNo = -1)
        {
            // XCHG carries no operands.
            return new Instruction(XCHG, null, lineNo);
        }

        /// <summary>
        /// generate "EMPTY" instruction.
        /// </summary>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Empty(int lineNo = -1)
        {
            // This overload leaves operand null. Empty(object[]) stores whatever array it is
            // given.
            return new Instruction(EMPTY, null, lineNo);
        }

        /// <summary>
        /// generate "STS" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Sts(object[] operand, int lineNo = -1)
        {
            return new Instruction(STS, operand, lineNo);
        }

        /// <summary>
        /// generate "GSYM" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Gsym(object[] operand, int lineNo = -1)
        {
            return new Instruction(GSYM, operand, lineNo);
        }

        /// <summary>
        /// generate "LSYM" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Lsym(object[] operand, int lineNo = -1)
        {
            return new Instruction(LSYM, operand, lineNo);
        }

        /// <summary>
        /// generate "COLL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Coll(object[] operand, int lineNo = -1)
        {
            return new Instruction(COLL, operand, lineNo);
        }

        /// <summary>
        /// generate "SHELL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Shell(object[] operand, int lineNo = -1)
        {
            return new Instruction(SHELL, operand, lineNo);
        }

        /// <summary>
        /// generate "SYSCALL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction SysCall(object[] operand, int lineNo = -1)
        {
            return new Instruction(SYSCALL, operand, lineNo);
        }

        /// <summary>
        /// generate "ENUM" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Enum(object[] operand, int lineNo = 0)
        {
            // This factory and the three that follow default lineNo to 0 rather than -1. Listings
            // and line lookups will show line 0 for them unless a line is passed.
            return new Instruction(ENUM, operand, lineNo);
        }

        /// <summary>
        /// generate "GETOBJ" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Getobj(object[] operand, int lineNo = 0)
        {
            return new Instruction(GETOBJ, operand, lineNo);
        }

        /// <summary>
        /// generate "SETOBJ" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Setobj(object[] operand, int lineNo = 0)
        {
            return new Instruction(SETOBJ, operand, lineNo);
        }

        /// <summary>
        /// generate "SYSCALL" instruction.
        /// </summary>
        /// <param name="operand"></param>
        /// <param name="lineNo"></param>
        /// <returns>instruction instance</returns>
        public static Instruction Syscall(object[] operand, int lineNo = 0)
        {
            // This builds the same opcode as SysCall and differs from it only in the default
            // lineNo.
            return new Instruction(SYSCALL, operand, lineNo);
        }

        /// <summary>
        /// Produces a one-line listing: the mnemonic, then each operand followed by a space, so the
        /// result always ends with a space. For example, LDC with operand "hi" renders as LDC "hi"
        /// followed by a space, and BR with operand 12 renders as BR 12 followed by a space.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0} ", getMnemonic(this.code)));
            if (this.operand != null)
            {
                foreach(var opr in this.operand)
                {
                    if (opr != null)
                    {
                        // Factor operands use their own ToString, so their listing form is decided
                        // there.
                        if (opr is Factor)
                        {
                            Factor f = (Factor)opr;
                            sb.Append(f.ToString());
                        }
                        else if (opr is string)
                        {
                            // Strings are wrapped in double quotes to tell them apart from numbers
                            // and names. Quotes inside the string are not escaped, so a string
                            // that contains a quote will render ambiguously.
                            sb.Append("\"" + opr + "\"");
                        }
                        else
                        {
                            sb.Append(opr.ToString());
                        }
                    }
                    else
                    {
                        // A null slot is printed as [null] so that operand positions stay visible,
                        // for example in an array from the int constructor that was never filled.
                        sb.Append("[null]");
                    }
                    sb.Append(" ");
                }
            }
            return sb.ToString();
        }
    }
}
