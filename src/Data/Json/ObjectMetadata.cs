/*
 * Describes a JSON object target: its element type, which reads as JsonData while unset, whether
 * it is a dictionary, and its properties by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	internal struct ObjectMetadata
	{
		private System.Type element_type;
		private bool is_dictionary;
		private IDictionary<string, PropertyMetadata> properties;
		
		public Type ElementType {
			get {
				if (element_type == null)
					return typeof(JsonData);
	
				return element_type;
			}
			
			set { element_type = value; }
		}
		
		public bool IsDictionary {
			get { return is_dictionary; }
			set { is_dictionary = value; }
		}

		/// <summary>
		/// Null in a default struct until it is set.
		/// </summary>
		public IDictionary<string, PropertyMetadata> Properties {
			get { return properties; }
			set { properties = value; }
		}
	}
}
