/*
 * Holds one named entry for the interpreter: its kind (constant, variable, function, sub, property
 * or object), a value, an address, a parameter dictionary, operands and an optional argument
 * conversion. The three constructors fill different fields: one builds a blank function, one a
 * named value, and one a callable with code.
 */
namespace nbasic {
    public class SystemItem {
        public string name;
        public SystemItemType itemType;
        public enum SystemItemType { CONST, VAR, FUNCTION, SUB, GET_PROPERTY, SET_PROPERTY, OBJECT };
        public object value;
        public int addr;
        public System.Collections.Generic.Dictionary<string, object> plist;
        public object[] operand;
        public enum SystemItemConvert { TO_CHAR, TO_STRING, TO_INT, TO_LONG, TO_DOUBLE, TO_BOOL, TO_BYTE, NONE };
        public SystemItemConvert convertParam;


        // constructer
        public SystemItem() {
            this.name = "";
            this.itemType = SystemItemType.FUNCTION;
            this.addr = 0;
            this.value = null;
            this.plist = new System.Collections.Generic.Dictionary<string, object>();
            this.convertParam = SystemItemConvert.NONE;
        }

        public SystemItem(string name, SystemItemType t, object v) {
            this.name = name;
            this.itemType = t;
            this.value = v;
            // Named values get address -1, unlike the 0 set by the parameterless constructor.
            this.addr = -1;
            this.plist = new System.Collections.Generic.Dictionary<string, object>();
            this.convertParam = SystemItemConvert.NONE;
        }

        public SystemItem(string name, SystemItemType t, int a, object[] ope,
                System.Collections.Generic.Dictionary<string, object> pl,
                SystemItemConvert convert = SystemItemConvert.NONE, Instruction[] code = null) {
            this.name = name;
            this.itemType = t;
            this.addr = a;
            this.operand = ope;
            // The caller's dictionary is stored by reference, so later changes to it show through
            // this item.
            this.plist = pl;
            // Here value holds the Instruction array rather than a data value, and it is null when
            // no code is passed.
            this.value = code;
            this.convertParam = convert;
        }
    }
}
