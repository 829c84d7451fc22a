using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace nbasic
{
	/// <summary>
	/// One member of a script class: a field ("@name"), a shared member ("@@name") or a method
	/// entered at Address.
	/// </summary>
	[Serializable]
	public class ClassItem
	{
		public string Name { get; set; }
		public ClassItemType ItemType { get; set; }
		public bool ReadOnly { get; set; }
		public bool Shared { get; set; }
		public ClassItemVisibility ItemVisibility { get; set; }
		public int Address { get; set; }
		public object Value { get; set; }

		public ClassItem(ClassItemType type)
		{
			ItemType = type;
			Address = -1;
		}

		public ClassItem Copy()
		{
			return (ClassItem)MemberwiseClone();
		}
	}

	/// <summary>
	/// A script class, and the object made from it: its members by name.
	/// </summary>
	[Serializable]
	public class ClassClass : Dictionary<string, ClassItem>
	{
		public string Name { get; set; }
		public string BaseClassName { get; set; }

		public ClassClass(string name, string baseClassName)
		{
			Name = name;
			BaseClassName = baseClassName;
		}

		protected ClassClass(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// A new object of the class: its own copy of every member, with the members of its base
		/// classes (found by classOf) that it does not have itself.
		/// </summary>
		public ClassClass NewObject(Func<string, ClassClass> classOf)
		{
			var obj = new ClassClass(Name, BaseClassName);
			for (ClassClass c = this; c != null; c = string.IsNullOrEmpty(c.BaseClassName) ? null : classOf(c.BaseClassName))
			{
				foreach (var member in c)
				{
					if (!obj.ContainsKey(member.Key))
						obj.Add(member.Key, member.Value.Copy());
				}
			}
			return obj;
		}

		/// <summary>
		/// Finds a member by its bare name. Fields are stored as "@name" and shared members as
		/// "@@name"; a Sub answers a call as well as a Function. Returns null when there is none.
		/// </summary>
		public ClassItem getClassItem(string name, ClassItemType type)
		{
			foreach (var key in new string[] { name, "@" + name, "@@" + name })
			{
				if (!ContainsKey(key))
					continue;
				ClassItem item = this[key];
				if (item.ItemType == type || (type == ClassItemType.METHOD_F && item.ItemType == ClassItemType.METHOD_S))
					return item;
			}
			return null;
		}
	}
}
