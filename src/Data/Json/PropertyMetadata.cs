using System;
using System.Reflection;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	/// <summary>
	/// One field or property of a mapped type: its member, whether it is a field, and the type
	/// of its value.
	/// </summary>
	internal struct PropertyMetadata
	{
		private MemberInfo info;
		private bool is_field;
		private System.Type type;

		public MemberInfo Info {
			get { return info; }
			set { info = value; }
		}

		public bool IsField {
			get { return is_field; }
			set { is_field = value; }
		}

		public Type Type {
			get { return type; }
			set { type = value; }
		}
	}
}
