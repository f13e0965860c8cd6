/*
 * Maps objects to JSON text and back. Export runs ToJson into WriteValue, which tries a registered
 * exporter for the exact runtime type, then IJsonWrapper, IList, IDictionary, the primitive type
 * codes, and last the public members. Import runs ToObject into ReadAll and ReadValue, which looks
 * at the current token and the target type and hands off to ReadJsonData, ReadArray, ReadObject, a
 * registered importer or a number conversion. Reflection results and registrations live in static
 * dictionaries that are all guarded by the one sync lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	/// <summary>
	/// Converts objects to JSON text and back. What it learns of a type through reflection is
	/// read once and kept. Registered exporters and importers take the place of the built-in
	/// conversions for their types.
	/// </summary>
	public static class JsonMapper
	{
		/// <summary>
		/// Held only while a dictionary is read or filled, not while values are converted, so
		/// exporters and importers run outside it.
		/// </summary>
		private static readonly object sync = new object();

		private static readonly IDictionary<Type, ArrayMetadata> array_metadata =
			new Dictionary<Type, ArrayMetadata>();
		private static readonly IDictionary<Type, ObjectMetadata> object_metadata =
			new Dictionary<Type, ObjectMetadata>();
		private static readonly IDictionary<Type, IList<PropertyMetadata>> type_properties =
			new Dictionary<Type, IList<PropertyMetadata>>();

		/// <summary>
		/// Looked up by the exact runtime type, so an exporter registered for a base class is not
		/// used for a derived one.
		/// </summary>
		private static readonly IDictionary<Type, ExporterFunc> custom_exporters =
			new Dictionary<Type, ExporterFunc>();
		// By the type of the reader's value, then by the target type.
		private static readonly IDictionary<Type, IDictionary<Type, ImporterFunc>> custom_importers =
			new Dictionary<Type, IDictionary<Type, ImporterFunc>>();

		#region Registry

		public static void RegisterExporter<T>(ExporterFunc<T> exporter)
		{
			ExporterFunc wrapper = delegate (object obj, JsonWriter writer) {
				exporter((T) obj, writer);
			};

			lock (sync)
				custom_exporters[typeof(T)] = wrapper;
		}

		public static void RegisterImporter<TJson, TValue>(ImporterFunc<TJson, TValue> importer)
		{
			ImporterFunc wrapper = delegate (object input) {
				return importer((TJson) input);
			};

			lock (sync) {
				if (!custom_importers.ContainsKey(typeof(TJson)))
					custom_importers[typeof(TJson)] = new Dictionary<Type, ImporterFunc>();
				custom_importers[typeof(TJson)][typeof(TValue)] = wrapper;
			}
		}

		#endregion

		#region Export

		public static string ToJson(object obj)
		{
			JsonWriter writer = new JsonWriter();
			WriteValue(obj, writer);
			return writer.ToString();
		}

		private static void WriteValue(object obj, JsonWriter writer)
		{
			if (obj == null) {
				writer.Write((string) null);
				return;
			}

			Type obj_type = obj.GetType();
			ExporterFunc exporter;
			lock (sync)
				custom_exporters.TryGetValue(obj_type, out exporter);
			// Checked first, so a registered exporter wins even over the list and dictionary
			// handling.
			if (exporter != null) {
				exporter(obj, writer);
				return;
			}

			if (obj is IJsonWrapper) {
				((IJsonWrapper) obj).ToJson(writer);
				return;
			}

			if (obj is IList) {
				writer.WriteArrayStart();
				foreach (object elem in (IList) obj)
					WriteValue(elem, writer);
				writer.WriteArrayEnd();
				return;
			}

			if (obj is IDictionary) {
				writer.WriteObjectStart();
				foreach (DictionaryEntry entry in (IDictionary) obj) {
					// Keys are turned into text with the invariant culture, so a key of 1.5 is
					// written as "1.5" whatever the current culture.
					writer.WritePropertyName(Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
					WriteValue(entry.Value, writer);
				}
				writer.WriteObjectEnd();
				return;
			}

			// The writer takes int, long and double; other number types are widened to one of them.
			switch (Type.GetTypeCode(obj_type)) {
			case TypeCode.Boolean:
				writer.Write((bool) obj);
				return;
			case TypeCode.String:
				writer.Write((string) obj);
				return;
			case TypeCode.SByte:
			case TypeCode.Byte:
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
				writer.Write(Convert.ToInt32(obj));
				return;
			case TypeCode.UInt32:
			case TypeCode.Int64:
				writer.Write(Convert.ToInt64(obj));
				return;
			case TypeCode.UInt64:
				// A value above Int64.MaxValue is written as a double and may lose its low digits.
				if (Convert.ToUInt64(obj) <= Int64.MaxValue)
					writer.Write(Convert.ToInt64(obj));
				else
					writer.Write(Convert.ToDouble(obj));
				return;
			case TypeCode.Single:
				// Through its shortest text, so 0.1f is written as 0.1.
				writer.Write(Double.Parse(((float) obj).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
				return;
			case TypeCode.Double:
			// Converting a decimal to a double may lose digits.
			case TypeCode.Decimal:
				writer.Write(Convert.ToDouble(obj));
				return;
			}

			// Anything else is written as an object of the members that GetTypeProperties lists,
			// each value written through WriteValue in turn.
			writer.WriteObjectStart();
			foreach (PropertyMetadata p in GetTypeProperties(obj_type)) {
				writer.WritePropertyName(p.Info.Name);
				if (p.IsField)
					WriteValue(((FieldInfo) p.Info).GetValue(obj), writer);
				else
					WriteValue(((PropertyInfo) p.Info).GetValue(obj, null), writer);
			}
			writer.WriteObjectEnd();
		}

		#endregion

		#region Import

		/// <summary>
		/// Reads JSON text as a JsonData; null for the text null.
		/// </summary>
		public static JsonData ToObject(string json)
		{
			return (JsonData) ReadAll(typeof(JsonData), json);
		}

		public static T ToObject<T>(string json)
		{
			return (T) ReadAll(typeof(T), json);
		}

		private static object ReadAll(Type inst_type, string json)
		{
			JsonReader reader = new JsonReader(json);
			// Puts the reader on the first token; empty or whitespace-only text throws here,
			// because the reader gets the end where a value must be.
			reader.Read();
			object value = ReadValue(inst_type, reader);

			// Only the end may follow the value; anything else makes the reader throw.
			reader.Read();
			return value;
		}

		/// <summary>
		/// Reads the value whose first token the reader stands on as an inst_type.
		/// </summary>
		private static object ReadValue(Type inst_type, JsonReader reader)
		{
			if (reader.Token == JsonToken.Null) {
				// A Nullable<T> is a value type too, so null into an int? throws here as well.
				if (inst_type.IsValueType)
					throw new JsonException(String.Format("Can't assign null to an instance of type {0}", inst_type));
				return null;
			}

			// JsonData, and any type that can hold one (object, IJsonWrapper).
			if (inst_type.IsAssignableFrom(typeof(JsonData)))
				return ReadJsonData(reader);

			if (reader.Token == JsonToken.ArrayStart)
				return ReadArray(inst_type, reader);

			if (reader.Token == JsonToken.ObjectStart)
				return ReadObject(inst_type, reader);

			// Every token that reaches here is a string, number or boolean, so the value is not
			// null.
			object value = reader.Value;
			Type json_type = value.GetType();

			ImporterFunc importer = null;
			// An importer is found only by the exact pair of value type and target type.
			lock (sync) {
				if (custom_importers.ContainsKey(json_type))
					custom_importers[json_type].TryGetValue(inst_type, out importer);
			}
			if (importer != null)
				return importer(value);

			// A value whose type is the target type or derives from it is returned as it is.
			if (inst_type.IsAssignableFrom(json_type))
				return value;

			// An int or a long becomes any number type it fits; a double only a float, double or decimal.
			TypeCode code = Type.GetTypeCode(inst_type);
			// A JSON 300 read into a byte overflows and becomes a JsonException; 2.5 into an int
			// fails the test and falls through to the throw below. Char, Boolean and enum targets
			// are outside the range.
			if (!inst_type.IsEnum && code >= TypeCode.SByte && code <= TypeCode.Decimal
				&& (json_type == typeof(int) || json_type == typeof(long)
					|| (json_type == typeof(double) && code >= TypeCode.Single))) {
				try {
					return Convert.ChangeType(value, inst_type, CultureInfo.InvariantCulture);
				} catch (OverflowException e) {
					throw new JsonException(String.Format("Value {0} does not fit type {1}", value, inst_type), e);
				}
			}

			throw new JsonException(String.Format("Can't assign value '{0}' (type {1}) to type {2}",
												  value, json_type, inst_type));
		}

		/// <summary>
		/// Builds a JsonData tree recursively; a repeated name keeps its first position and its
		/// last value, so {"a":1,"b":2,"a":3} becomes a:3, b:2 in that order.
		/// </summary>
		private static IJsonWrapper ReadJsonData(JsonReader reader)
		{
			IJsonWrapper data = new JsonData();

			switch (reader.Token) {
			case JsonToken.ArrayStart:
				data.SetJsonType(JsonType.Array);
				while (reader.Read() && reader.Token != JsonToken.ArrayEnd)
					((IList) data).Add(ReadJsonData(reader));
				break;

			case JsonToken.ObjectStart:
				data.SetJsonType(JsonType.Object);
				while (reader.Read() && reader.Token != JsonToken.ObjectEnd) {
					string name = (string) reader.Value;
					reader.Read();
					((IDictionary) data)[name] = ReadJsonData(reader);
				}
				break;

			case JsonToken.String:  data.SetString((string) reader.Value); break;
			case JsonToken.Int:     data.SetInt((int) reader.Value); break;
			case JsonToken.Long:    data.SetLong((long) reader.Value); break;
			case JsonToken.Double:  data.SetDouble((double) reader.Value); break;
			case JsonToken.Boolean: data.SetBoolean((bool) reader.Value); break;

			default:
				// Only a null token gets here; a null inside an array or object is then stored as
				// a None value by Add or the indexer.
				return null;
			}

			return data;
		}

		private static object ReadArray(Type inst_type, JsonReader reader)
		{
			ArrayMetadata t_data = GetArrayMetadata(inst_type);
			if (!t_data.IsArray && !t_data.IsList)
				throw new JsonException(String.Format("Type {0} can't act as an array", inst_type));

			// An array is filled through a list and copied once its length is known.
			IList list;
			if (t_data.IsArray)
				list = new ArrayList();
			else
				list = (IList) Activator.CreateInstance(inst_type);

			// For List<int> each element is read as an int; for ArrayList the indexer type is
			// object, so elements are read as JsonData.
			while (reader.Read() && reader.Token != JsonToken.ArrayEnd)
				list.Add(ReadValue(t_data.ElementType, reader));

			if (t_data.IsArray)
				return ((ArrayList) list).ToArray(t_data.ElementType);
			return list;
		}

		private static object ReadObject(Type inst_type, JsonReader reader)
		{
			ObjectMetadata t_data = GetObjectMetadata(inst_type);
			// Lists, and types with a type code of their own (numbers, string, enums...), take no object.
			if (!t_data.IsDictionary
				&& (typeof(IList).IsAssignableFrom(inst_type) || Type.GetTypeCode(inst_type) != TypeCode.Object))
				throw new JsonException(String.Format("Type {0} can't act as an object", inst_type));

			object instance = Activator.CreateInstance(inst_type);

			while (reader.Read() && reader.Token != JsonToken.ObjectEnd) {
				string name = (string) reader.Value;
				reader.Read();

				PropertyMetadata p;
				// The element type comes from the string indexer, so a Dictionary<string, int>
				// reads each value as an int.
				if (t_data.IsDictionary)
					((IDictionary) instance)[name] = ReadValue(t_data.ElementType, reader);
				else if (!t_data.Properties.TryGetValue(name, out p))
					SkipValue(reader);
				else if (p.IsField)
					((FieldInfo) p.Info).SetValue(instance, ReadValue(p.Type, reader));
				else
					((PropertyInfo) p.Info).SetValue(instance, ReadValue(p.Type, reader), null);
			}

			return instance;
		}

		/// <summary>
		/// Reads past the value whose first token the reader stands on; for a member the target
		/// type lacks.
		/// </summary>
		private static void SkipValue(JsonReader reader)
		{
			// A plain value leaves depth at 0, so nothing more is read. For [1,[2]] depth goes 1,
			// 2, back to 1 and then to 0 on the last ArrayEnd, where the loop stops with the
			// reader on that token, ready for the caller's next Read.
			int depth = 0;
			do {
				if (reader.Token == JsonToken.ObjectStart || reader.Token == JsonToken.ArrayStart)
					depth++;
				else if (reader.Token == JsonToken.ObjectEnd || reader.Token == JsonToken.ArrayEnd)
					depth--;
			} while (depth > 0 && reader.Read());
		}

		#endregion

		#region Metadata

		private static ArrayMetadata GetArrayMetadata(Type type)
		{
			// Worked out once per type and cached; later calls return the stored copy.
			lock (sync) {
				ArrayMetadata data;
				if (array_metadata.TryGetValue(type, out data))
					return data;

				data.IsArray = type.IsArray;
				data.IsList = typeof(IList).IsAssignableFrom(type);
				if (type.IsArray)
					data.ElementType = type.GetElementType();
				else
					data.ElementType = GetIndexerType(type, typeof(int));

				array_metadata[type] = data;
				return data;
			}
		}

		private static ObjectMetadata GetObjectMetadata(Type type)
		{
			lock (sync) {
				ObjectMetadata data;
				if (object_metadata.TryGetValue(type, out data))
					return data;

				data.IsDictionary = typeof(IDictionary).IsAssignableFrom(type);
				data.ElementType = GetIndexerType(type, typeof(string));
				data.Properties = new Dictionary<string, PropertyMetadata>();

				// Public fields and properties with a public setter.
				foreach (PropertyInfo p_info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
					// GetSetMethod with no argument finds only a public setter, and indexers are
					// left out.
					if (p_info.GetIndexParameters().Length == 0 && p_info.GetSetMethod() != null)
						data.Properties[p_info.Name] = NewPropertyMetadata(p_info, false, p_info.PropertyType);
				}
				foreach (FieldInfo f_info in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
					// Readonly fields are left out, since they cannot be set after construction.
					if (!f_info.IsInitOnly)
						data.Properties[f_info.Name] = NewPropertyMetadata(f_info, true, f_info.FieldType);
				}

				object_metadata[type] = data;
				return data;
			}
		}

		/// <summary>
		/// The members that ToJson writes: public fields and properties with a public getter.
		/// </summary>
		private static IList<PropertyMetadata> GetTypeProperties(Type type)
		{
			lock (sync) {
				IList<PropertyMetadata> props;
				if (type_properties.TryGetValue(type, out props))
					return props;

				props = new List<PropertyMetadata>();
				foreach (PropertyInfo p_info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
					if (p_info.GetIndexParameters().Length == 0 && p_info.GetGetMethod() != null)
						props.Add(NewPropertyMetadata(p_info, false, p_info.PropertyType));
				}
				// Unlike GetObjectMetadata, readonly fields are listed here, so they are written
				// but skipped when read back.
				foreach (FieldInfo f_info in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
					props.Add(NewPropertyMetadata(f_info, true, f_info.FieldType));

				type_properties[type] = props;
				return props;
			}
		}

		private static PropertyMetadata NewPropertyMetadata(MemberInfo info, bool is_field, Type type)
		{
			PropertyMetadata data = new PropertyMetadata();
			data.Info = info;
			data.IsField = is_field;
			data.Type = type;
			return data;
		}

		/// <summary>
		/// The type of the indexer that takes one key_type; null where there is none.
		/// </summary>
		private static Type GetIndexerType(Type type, Type key_type)
		{
			// Takes the first public one-parameter indexer whose parameter is key_type: List<int>
			// with this[int] gives int, and Dictionary<string, double> with this[string] gives
			// double.
			foreach (PropertyInfo p_info in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
				ParameterInfo[] parameters = p_info.GetIndexParameters();
				if (parameters.Length == 1 && parameters[0].ParameterType == key_type)
					return p_info.PropertyType;
			}
			return null;
		}

		#endregion
	}
}
