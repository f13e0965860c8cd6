/*
 * Holds one JSON value. The type field says which of the inst_ fields is in use, and the value is
 * reached through typed getters and setters and through the non-generic list, dictionary and
 * ordered-dictionary interfaces. An object keeps its members twice: inst_object for lookup by name
 * and object_list for their order, and each member that changes an object updates both. EnsureList
 * and EnsureDictionary turn a None value into an array or an object on its first such use, while
 * EnsureCollection and the typed getters never convert. ToJson walks the tree through the static
 * WriteJson, which reads objects through the ordered enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	/// <summary>
	/// A JSON value: an object (names to values, in the order they were added), an array, a
	/// string, int, long, double or boolean, or nothing yet (JsonType.None). A value still None
	/// becomes an array or an object on its first list or dictionary use. Plain values added
	/// through the list and dictionary members are kept as JsonData; null is kept as a JsonData
	/// of type None, which is written as null. A string value may be null, and is then written
	/// as null as well.
	/// </summary>
	public class JsonData : IJsonWrapper
	{
		private IList<JsonData> inst_array;
		private bool inst_boolean;
		private double inst_double;
		private int inst_int;
		private long inst_long;
		private IDictionary<string, JsonData> inst_object;
		private string inst_string;
		/// <summary>
		/// Chooses which inst_ field holds the value; the constructors set one field, and
		/// SetJsonType clears all the others.
		/// </summary>
		private JsonType type;

		// The object's names and values in the order they were added.
		private IList<KeyValuePair<string, JsonData>> object_list;

		public int Count {
			// Throws for a None value and for plain values, because EnsureCollection does not turn
			// None into a collection the way the indexers do.
			get { return EnsureCollection().Count; }
		}

		public bool IsArray {
			get { return type == JsonType.Array; }
		}

		public bool IsBoolean {
			get { return type == JsonType.Boolean; }
		}

		public bool IsDouble {
			get { return type == JsonType.Double; }
		}

		public bool IsInt {
			get { return type == JsonType.Int; }
		}

		public bool IsLong {
			get { return type == JsonType.Long; }
		}

		public bool IsObject {
			get { return type == JsonType.Object; }
		}

		public bool IsString {
			get { return type == JsonType.String; }
		}

		/// <summary>
		/// The object's value for a name; setting one keeps an existing name in its place.
		/// </summary>
		public JsonData this[string prop_name] {
			get {
				EnsureDictionary();
				return inst_object[prop_name];
			}

			set {
				EnsureDictionary();
				// Wrapping first means a plain value such as 5 is stored as a JsonData of type Int
				// in both the dictionary and the list.
				value = ToJsonData(value);

				KeyValuePair<string, JsonData> entry =
					new KeyValuePair<string, JsonData>(prop_name, value);

				// An existing name is found by a linear search and replaced where it stands, so
				// setting "a" again on an object {a, b} keeps the order a, b; a new name goes to
				// the end.
				if (inst_object.ContainsKey(prop_name)) {
					for (int i = 0; i < object_list.Count; i++) {
						if (object_list[i].Key == prop_name) {
							object_list[i] = entry;
							break;
						}
					}
				}
				else
					object_list.Add(entry);

				inst_object[prop_name] = value;
			}
		}

		/// <summary>
		/// The array's element at a position.
		/// </summary>
		public JsonData this[int index] {
			get {
				EnsureList();
				return inst_array[index];
			}

			set {
				EnsureList();
				inst_array[index] = ToJsonData(value);
			}
		}

		int ICollection.Count {
			get { return Count; }
		}

		bool ICollection.IsSynchronized {
			get { return EnsureCollection().IsSynchronized; }
		}

		object ICollection.SyncRoot {
			get { return EnsureCollection().SyncRoot; }
		}

		bool IDictionary.IsFixedSize {
			get { return false; }
		}

		bool IDictionary.IsReadOnly {
			get { return false; }
		}

		ICollection IDictionary.Keys {
			get {
				EnsureDictionary();
				// A fresh list built from object_list, so keys come in the order they were added,
				// and changing the list does not change the object.
				IList<string> keys = new List<string>();

				foreach (KeyValuePair<string, JsonData> entry in object_list)
					keys.Add(entry.Key);

				return (ICollection) keys;
			}
		}

		ICollection IDictionary.Values {
			get {
				EnsureDictionary();
				IList<JsonData> values = new List<JsonData>();

				foreach (KeyValuePair<string, JsonData> entry in object_list)
					values.Add(entry.Value);

				return (ICollection) values;
			}
		}

		object IDictionary.this[object key] {
			get { return this[(string) key]; }
			set { this[(string) key] = ToJsonData(value); }
		}

		object IOrderedDictionary.this[int idx] {
			get {
				EnsureDictionary();
				return object_list[idx].Value;
			}

			set {
				EnsureDictionary();
				JsonData data = ToJsonData(value);

				// Replaces the value at a position and keeps its name; an index out of range
				// throws from object_list.
				string key = object_list[idx].Key;
				object_list[idx] = new KeyValuePair<string, JsonData>(key, data);
				inst_object[key] = data;
			}
		}

		bool IList.IsFixedSize {
			get { return false; }
		}

		bool IList.IsReadOnly {
			get { return false; }
		}

		object IList.this[int index] {
			get { return this[index]; }
			set { this[index] = ToJsonData(value); }
		}

		public JsonData()
		{
		}

		public JsonData(bool boolean)
		{
			type = JsonType.Boolean;
			inst_boolean = boolean;
		}

		public JsonData(double number)
		{
			type = JsonType.Double;
			inst_double = number;
		}

		public JsonData(int number)
		{
			type = JsonType.Int;
			inst_int = number;
		}

		public JsonData(long number)
		{
			type = JsonType.Long;
			inst_long = number;
		}

		/// <summary>
		/// A null string gives a string value of null, written as null.
		/// </summary>
		public JsonData(string str)
		{
			type = JsonType.String;
			inst_string = str;
		}

		void ICollection.CopyTo(Array array, int index)
		{
			// Objects are copied as DictionaryEntry items in their added order, starting at index
			// and moving one slot per member.
			if (type == JsonType.Object) {
				EnsureDictionary();

				foreach (KeyValuePair<string, JsonData> entry in object_list)
					array.SetValue(new DictionaryEntry(entry.Key, entry.Value), index++);
			}
			else
				EnsureCollection().CopyTo(array, index);
		}

		void IDictionary.Add(object key, object value)
		{
			JsonData data = ToJsonData(value);

			// The dictionary throws on a duplicate name before object_list is touched, so the two
			// stay in step.
			EnsureDictionary().Add((string) key, data);
			object_list.Add(new KeyValuePair<string, JsonData>((string) key, data));
		}

		void IDictionary.Clear()
		{
			EnsureDictionary().Clear();
			object_list.Clear();
		}

		bool IDictionary.Contains(object key)
		{
			// Looks only at the dictionary; on a None value it first turns the value into an empty
			// object.
			return EnsureDictionary().Contains(key);
		}

		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			return ((IOrderedDictionary) this).GetEnumerator();
		}

		void IDictionary.Remove(object key)
		{
			// A name that is not there leaves both the dictionary and the list unchanged.
			EnsureDictionary().Remove(key);

			for (int i = 0; i < object_list.Count; i++) {
				if (object_list[i].Key == (string) key) {
					object_list.RemoveAt(i);
					break;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Objects yield DictionaryEntry items in their added order rather than in the
			// dictionary's own order; arrays yield their JsonData elements.
			if (type == JsonType.Object)
				return ((IOrderedDictionary) this).GetEnumerator();

			return EnsureCollection().GetEnumerator();
		}

		public bool GetBoolean()
		{
			// No conversion is made: GetDouble on an Int value throws, as each getter does for any
			// type but its own.
			if (type != JsonType.Boolean)
				throw new InvalidOperationException("JsonData instance doesn't hold a boolean");

			return inst_boolean;
		}

		public double GetDouble()
		{
			if (type != JsonType.Double)
				throw new InvalidOperationException("JsonData instance doesn't hold a double");

			return inst_double;
		}

		public int GetInt()
		{
			if (type != JsonType.Int)
				throw new InvalidOperationException("JsonData instance doesn't hold an int");

			return inst_int;
		}

		public JsonType GetJsonType()
		{
			return type;
		}

		public long GetLong()
		{
			if (type != JsonType.Long)
				throw new InvalidOperationException("JsonData instance doesn't hold a long");

			return inst_long;
		}

		public string GetString()
		{
			if (type != JsonType.String)
				throw new InvalidOperationException("JsonData instance doesn't hold a string");

			return inst_string;
		}

		public void SetBoolean(bool val)
		{
			SetJsonType(JsonType.Boolean);
			inst_boolean = val;
		}

		public void SetDouble(double val)
		{
			SetJsonType(JsonType.Double);
			inst_double = val;
		}

		public void SetInt(int val)
		{
			SetJsonType(JsonType.Int);
			inst_int = val;
		}

		/// <summary>
		/// Gives the value a new type and that type's empty value: an empty object or array,
		/// a null string, zero or false. Setting the type it already has changes nothing.
		/// </summary>
		public void SetJsonType(JsonType type)
		{
			// Returning early keeps an object's or array's contents when it is set to its own type
			// again.
			if (this.type == type)
				return;

			inst_array = null;
			inst_object = null;
			object_list = null;
			inst_string = null;
			inst_boolean = false;
			inst_double = 0;
			inst_int = 0;
			inst_long = 0;

			// Only Object and Array get fresh collections; the other types keep the cleared fields
			// as their empty value.
			switch (type) {
			case JsonType.Object:
				inst_object = new Dictionary<string, JsonData>();
				object_list = new List<KeyValuePair<string, JsonData>>();
				break;

			case JsonType.Array:
				inst_array = new List<JsonData>();
				break;
			}

			this.type = type;
		}

		public void SetLong(long val)
		{
			SetJsonType(JsonType.Long);
			inst_long = val;
		}

		public void SetString(string val)
		{
			SetJsonType(JsonType.String);
			inst_string = val;
		}

		/// <summary>
		/// The value as compact JSON text.
		/// </summary>
		public string ToJson()
		{
			JsonWriter writer = new JsonWriter();
			WriteJson(this, writer);

			return writer.ToString();
		}

		public void ToJson(JsonWriter writer)
		{
			WriteJson(this, writer);
		}

		int IList.Add(object value)
		{
			return Add(value);
		}

		void IList.Clear()
		{
			EnsureList().Clear();
		}

		bool IList.Contains(object value)
		{
			return EnsureList().Contains(value);
		}

		int IList.IndexOf(object value)
		{
			return EnsureList().IndexOf(value);
		}

		void IList.Insert(int index, object value)
		{
			EnsureList().Insert(index, ToJsonData(value));
		}

		void IList.Remove(object value)
		{
			EnsureList().Remove(value);
		}

		void IList.RemoveAt(int index)
		{
			EnsureList().RemoveAt(index);
		}

		IDictionaryEnumerator IOrderedDictionary.GetEnumerator()
		{
			EnsureDictionary();

			// Wraps the list's enumerator, so changing the object while walking it makes MoveNext
			// throw.
			return new OrderedDictionaryEnumerator(object_list.GetEnumerator());
		}

		void IOrderedDictionary.Insert(int idx, object key, object value)
		{
			string property = (string) key;
			JsonData data = ToJsonData(value);

			// The dictionary Add throws on a duplicate name, so the list insert only happens for a
			// new name.
			EnsureDictionary().Add(property, data);
			object_list.Insert(idx, new KeyValuePair<string, JsonData>(property, data));
		}

		void IOrderedDictionary.RemoveAt(int idx)
		{
			EnsureDictionary();

			// The name is read from object_list before it is removed, so the dictionary entry can
			// be found.
			inst_object.Remove(object_list[idx].Key);
			object_list.RemoveAt(idx);
		}

		/// <summary>
		/// Adds an element to the array and returns its position.
		/// </summary>
		public int Add(object value)
		{
			JsonData data = ToJsonData(value);

			EnsureList().Add(data);

			// Returns the index of the value just added; after two adds to an empty array it
			// returns 1.
			return inst_array.Count - 1;
		}

		private ICollection EnsureCollection()
		{
			if (type == JsonType.Array)
				return (ICollection) inst_array;

			if (type == JsonType.Object)
				return (ICollection) inst_object;

			throw new InvalidOperationException("The JsonData instance has to be initialized first");
		}

		/// <summary>
		/// A value of any type but None or Object throws here, so a string value must go through
		/// SetJsonType before it can be used as an object.
		/// </summary>
		private IDictionary EnsureDictionary()
		{
			if (type == JsonType.Object)
				return (IDictionary) inst_object;

			if (type != JsonType.None)
				throw new InvalidOperationException("Instance of JsonData is not a dictionary");

			SetJsonType(JsonType.Object);

			return (IDictionary) inst_object;
		}

		private IList EnsureList()
		{
			if (type == JsonType.Array)
				return (IList) inst_array;

			if (type != JsonType.None)
				throw new InvalidOperationException("Instance of JsonData is not a list");

			SetJsonType(JsonType.Array);

			return (IList) inst_array;
		}

		// Plain values are wrapped; a JsonData is kept as it is, and null becomes a None value.
		private JsonData ToJsonData(object obj)
		{
			if (obj == null)
				return new JsonData();

			if (obj is JsonData)
				return (JsonData) obj;

			if (obj is bool)
				return new JsonData((bool) obj);

			if (obj is double)
				return new JsonData((double) obj);

			if (obj is int)
				return new JsonData((int) obj);

			if (obj is long)
				return new JsonData((long) obj);

			if (obj is string)
				return new JsonData((string) obj);

			throw new ArgumentException("Unable to wrap the given object with JsonData");
		}

		/// <summary>
		/// Recursive over IJsonWrapper; a null reference and a None value are both written as null.
		/// </summary>
		private static void WriteJson(IJsonWrapper obj, JsonWriter writer)
		{
			if (obj == null) {
				writer.Write((string) null);
				return;
			}

			switch (obj.GetJsonType()) {
			case JsonType.None:
				writer.Write((string) null);
				return;

			case JsonType.String:
				writer.Write(obj.GetString());
				return;

			case JsonType.Double:
				writer.Write(obj.GetDouble());
				return;

			case JsonType.Int:
				writer.Write(obj.GetInt());
				return;

			case JsonType.Long:
				writer.Write(obj.GetLong());
				return;

			case JsonType.Boolean:
				writer.Write(obj.GetBoolean());
				return;

			case JsonType.Array:
				writer.WriteArrayStart();
				// Each element is a JsonData, since every path into inst_array goes through
				// ToJsonData.
				foreach (object elem in (IList) obj)
					WriteJson((IJsonWrapper) elem, writer);
				writer.WriteArrayEnd();
				return;

			case JsonType.Object:
				writer.WriteObjectStart();
				// Enumerating through IDictionary reaches the ordered enumerator, so members are
				// written in the order they were added.
				foreach (DictionaryEntry entry in (IDictionary) obj) {
					writer.WritePropertyName((string) entry.Key);
					WriteJson((IJsonWrapper) entry.Value, writer);
				}
				writer.WriteObjectEnd();
				return;
			}
		}
	}

	/// <summary>
	/// Walks an object's names and values in the order they were added, as DictionaryEntry.
	/// </summary>
	internal class OrderedDictionaryEnumerator : IDictionaryEnumerator
	{
		private IEnumerator<KeyValuePair<string, JsonData>> list_enumerator;

		public object Current {
			get { return Entry; }
		}

		public DictionaryEntry Entry {
			get {
				// A new DictionaryEntry is built on each read from the list enumerator's current
				// pair.
				KeyValuePair<string, JsonData> curr = list_enumerator.Current;
				return new DictionaryEntry(curr.Key, curr.Value);
			}
		}

		public object Key {
			get { return list_enumerator.Current.Key; }
		}

		public object Value {
			get { return list_enumerator.Current.Value; }
		}

		public OrderedDictionaryEnumerator(
			IEnumerator<KeyValuePair<string, JsonData>> enumerator)
		{
			list_enumerator = enumerator;
		}

		public bool MoveNext()
		{
			return list_enumerator.MoveNext();
		}

		public void Reset()
		{
			list_enumerator.Reset();
		}
	}
}
