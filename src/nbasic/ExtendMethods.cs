/*
 * Adds Ruby-style iteration helpers as extension methods. Each hands every element of an array, a
 * list, or a dictionary's keys or values to an EachClosure. EachWithIndex also passes the
 * zero-based index, and EachLine feeds every remaining line of a StreamReader. getRefSymbol does a
 * linear lookup by name in a RefSymbol list. The helpers visit elements in the collection's own
 * enumeration order and return nothing.
 */
using System.Collections;
using System.Collections.Generic;

namespace nbasic
{
	public static class ExtendMethods
	{
		#region for Array
		public static void Each(this object[] arr, EachClosure closure)
		{
			// The non-generic enumerator yields object, so int elements reach the closure boxed.
			IEnumerator it = arr.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void Each(this int[] arr, EachClosure closure)
		{
			IEnumerator it = arr.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void Each(this string[] arr, EachClosure closure)
		{
			IEnumerator it = arr.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachWithIndex(this object[] arr, EachWithIndexClosure closure)
		{
			for (int i=0; i<arr.Length; i++) {
				closure(i, arr[i]);
			}
		}

		public static void EachWithIndex(this int[] arr, EachWithIndexClosure closure)
		{
			for (int i=0; i<arr.Length; i++) {
				closure(i, arr[i]);
			}
		}

		public static void EachWithIndex(this string[] arr, EachWithIndexClosure closure)
		{
			for (int i=0; i<arr.Length; i++) {
				closure(i, arr[i]);
			}
		}

		#endregion
		#region for List
		public static void Each(this List<object> list, EachClosure closure)
		{
			// List and dictionary enumerators throw on MoveNext if the collection changes during
			// the walk, so the closure must not add or remove items.
			List<object>.Enumerator it = list.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void Each(this List<int> list, EachClosure closure)
		{
			List<int>.Enumerator it = list.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void Each(this List<string> list, EachClosure closure)
		{
			List<string>.Enumerator it = list.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		/// <summary>
		/// Uses an index loop that reads Count on each pass, so items the closure appends are
		/// visited as well.
		/// </summary>
		public static void EachWithIndex(this List<object> list, EachWithIndexClosure closure)
		{
			for (int i=0; i<list.Count; i++) {
				closure(i, list[i]);
			}
		}

		#endregion
		#region for Dictionary
		/// <summary>
		/// Keys arrive in the dictionary's enumeration order, which Dictionary does not define as
		/// insertion order.
		/// </summary>
		public static void EachKey(this Dictionary<object, object> dic, EachClosure closure)
		{
			Dictionary<object, object>.KeyCollection.Enumerator it = dic.Keys.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachKey(this Dictionary<string, object> dic, EachClosure closure)
		{
			Dictionary<string, object>.KeyCollection.Enumerator it = dic.Keys.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachKey(this Dictionary<string, SymbolDef> dic, EachClosure closure)
		{
			Dictionary<string, SymbolDef>.KeyCollection.Enumerator it = dic.Keys.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachValue(this Dictionary<object, object> dic, EachClosure closure)
		{
			Dictionary<object, object>.ValueCollection.Enumerator it = dic.Values.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachValue(this Dictionary<string, object> dic, EachClosure closure)
		{
			Dictionary<string, object>.ValueCollection.Enumerator it = dic.Values.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		public static void EachValue(this Dictionary<string, SymbolDef> dic, EachClosure closure)
		{
			Dictionary<string, SymbolDef>.ValueCollection.Enumerator it = dic.Values.GetEnumerator();
			while (it.MoveNext()) {
				closure(it.Current);
			}
		}

		#endregion
		#region for StreamReader

		public static void EachLine(this System.IO.StreamReader reader, EachClosure closure)
		{
			// Reads until EndOfStream; lines reach the closure without their line terminators, and
			// the reader is left open at its end.
			while (!reader.EndOfStream) {
				string line = reader.ReadLine();
				closure(line);
			}
		}
		#endregion

		public static RefSymbol getRefSymbol(this List<RefSymbol> symbolList, string name)
		{
			// Returns the first RefSymbol whose name equals name exactly, case-sensitive, or null
			// if none does.
			foreach (var gs in symbolList) {
				if (gs.name == name) {
					return gs;
				}
			}
			return null;
		}
	}
}
