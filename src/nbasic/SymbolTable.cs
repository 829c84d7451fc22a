/*
 * Holds symbol entries, each with a kind code, a value, system and read-only flags, extra info and
 * a code address, plus a table that maps names to entries. New entries default to the scalar kind.
 * Dup makes a shallow copy, so the copy shares the original's value and info objects. Two
 * formatters print an entry: function and sub entries show their address, and all other kinds show
 * their value.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nbasic {
	[Serializable]
	public class SymbolDef {
		public int type;
		public object value;
		public bool system;
		public bool readOnly;
		public object info;
		public int addr;
		
		/// <summary>
		/// addr is not set here, so it keeps its default of 0.
		/// </summary>
		public SymbolDef() {
			type = SymbolTable.SCALAR;
			value = null;
			system = false;
			readOnly = false;
			info = null;
		}
		public SymbolDef Dup() {
			return new SymbolDef() {
				type=this.type,
				value=this.value,
				system=this.system,
				readOnly=this.readOnly,
				info=this.info,
				addr=this.addr
			};
		}
		public override string ToString()  {
			StringBuilder sb = new StringBuilder();
			sb.Append(string.Format("SymbolDef type={0} ",type));
			if(type == SymbolTable.FUNCTION || type == SymbolTable.SUB) {
				// The leading 0 pads the address to at least five digits, so 42 prints as "00042".
				sb.Append(string.Format(" addr={0:0####} ",addr));
			} else {
				string valueString =  (value==null) ? "(null)":value.ToString();
				sb.Append(string.Format(" value={0:g} ",valueString));
				sb.Append(string.Format(" readOnly={0:g} ",readOnly));
			}
			return sb.ToString();
		}
		/// <summary>
		/// Collection values print one "[index or key]=element" line per item and get no " value="
		/// prefix. Ints print in plain decimal, and strings print in quotes.
		/// </summary>
		public string ToDetailString() {
			StringBuilder sb = new StringBuilder();
			sb.Append(string.Format("SymbolDef type={0} ",type));
			if(type == SymbolTable.FUNCTION || type == SymbolTable.SUB) {
				// Pads to six digits here, so 42 prints as "000042".
				sb.Append(string.Format(" addr={0:0#####} ",addr));
			} else if(value is int) {
				sb.Append(string.Format(" value={0:d} ",value));
			} else if(value is string) {
				sb.Append(string.Format(" value=\"{0:g}\"",value));
			} else if(value is object[]) {
				object [] a = (object [])value;
				a.EachWithIndex((i,x) => {
					sb.Append(string.Format("[{0}]={1}\n",i,x));				
				});
			} else if(value is List<object>) {
				List<object> a = (List<object>)value;
				a.EachWithIndex((i,x) => {
					sb.Append(string.Format("[{0}]={1}\n",i,x));				
				});
			} else if(value is Dictionary<object,object>) {
				Dictionary<object,object> hash = (Dictionary<object,object>)value;
				hash.EachKey(k => {
					sb.Append(string.Format("[{0}]={1}\n",k.ToString(),hash[k]));
				});
			} else if(value is Dictionary<string,object>) {
				Dictionary<string,object> hash = (Dictionary<string,object>)value;
				hash.EachKey(k => {
					sb.Append(string.Format("[{0}]={1}\n",k,hash[k.ToString()]));
				});
			} else if(value != null) {
				sb.Append(string.Format(" value={0:g} ",value.ToString()));
			} else {
				sb.Append(" value=(null) ");
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Each entry's type field takes one of these kind codes. Names are looked up with the default
	/// string comparer, which is case-sensitive.
	/// </summary>
	public class SymbolTable : Dictionary<string,SymbolDef> {
		public static int SCALAR = 1;
		public static int ARRAY  = 2;
		public static int HASH   = 3;
		public static int FUNCTION = 4;
		public static int SUB    = 5;
		public static int LABEL  = 6;
		public static int CLASS  = 7;
		public static int MODULE = 8;
		public static int NAMESPACE = 9;
		public static int FIXEDARRAY = 10;
		public static int OBJECT = 11;
	}
}
