/*
 * Holds an anonymous sub or function: its generated name, entry point, sub flag, parameter list
 * and parsed body block. Factor.apply creates it with entry point -1 and sets block once the body
 * has parsed. Callback hands the object and its arguments to an interpreter's Interrupt.
 */
using System.Text;

namespace nbasic
{
	[System.Serializable]
	public class FunctionClass
	{
		public int EntryPoint;
		public string Name;
        public bool Subroutine;
        public Factor.ParamList PList;
        public Block block;
        /// <summary>
        /// Not serialized, so it is null in a loaded instance.
        /// </summary>
        [System.NonSerialized]
        private Interpreter intp;

		public FunctionClass(string name, int entry, bool subr, Factor.ParamList plist)
		{
			Name = name;
			EntryPoint = entry;
            Subroutine = subr;
            PList = plist;
            block = null;
            intp = null;
		}
        /// <summary>
        /// Does nothing when exec is null.
        /// </summary>
        public void Callback(Interpreter exec, object[] _params)
        {
            if (exec != null)
            {
                exec.Interrupt(this, _params);
            }
        }
        public void EnableCallack(Interpreter exec)
        {
            intp = exec;
        }
        public void DisableCallack()
        {
            intp = null;
        }
        public override string ToString()
        {
            var sb = new StringBuilder("Anonymous ");
            if (this.Subroutine)
                sb.Append("Sub ");
            else
                sb.Append("Function ");
            sb.Append(string.Format("EntryPoint: {0} ID: {1} nParam: {2}", this.EntryPoint, this.Name, this.PList.ToString()));
            return sb.ToString();
        }
	}
}
