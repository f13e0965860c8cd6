using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	/// <summary>
	/// Writes compact JSON text, to a TextWriter it is given or to its own buffer, which
	/// ToString returns. Each call is checked against where the writer stands, and a call out
	/// of place throws JsonException.
	/// </summary>
	public class JsonWriter
	{
		/// <summary>
		/// Where the writer stands: inside an array, inside an object (and whether a property
		/// name waits for its value), and how many items the level holds so far.
		/// </summary>
		private class WriterContext
		{
			public int Count;
			public bool InArray;
			public bool InObject;
			public bool ExpectingValue;
		}

		private WriterContext context;
		private Stack<WriterContext> ctx_stack;
		private bool has_reached_end;
		private StringBuilder inst_string_builder;
		private TextWriter writer;

		public JsonWriter()
		{
			inst_string_builder = new StringBuilder();
			writer = new StringWriter(inst_string_builder, CultureInfo.InvariantCulture);

			Init();
		}

		public JsonWriter(TextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			this.writer = writer;

			Init();
		}

		private void Init()
		{
			has_reached_end = false;
			context = new WriterContext();
			ctx_stack = new Stack<WriterContext>();
			ctx_stack.Push(context);
		}

		private void DoValidation(Condition cond)
		{
			if (has_reached_end)
				throw new JsonException("A complete JSON symbol has already been written");

			switch (cond) {
			case Condition.InArray:
				if (!context.InArray)
					throw new JsonException("Can't close an array here");
				break;

			case Condition.InObject:
				if (!context.InObject || context.ExpectingValue)
					throw new JsonException("Can't close an object here");
				break;

			case Condition.NotAProperty:
			case Condition.Value:
				if (context.InObject && !context.ExpectingValue)
					throw new JsonException("Expected a property name, not a value");
				break;

			case Condition.Property:
				if (!context.InObject || context.ExpectingValue)
					throw new JsonException("Can't add a property name here");
				break;
			}
		}

		// Writes the comma that separates this item from the one before it, if any.
		private void PutSeparator()
		{
			if (context.ExpectingValue)
				return;

			if (context.Count > 0)
				writer.Write(',');

			context.Count++;
		}

		// A value is done: the property waits no more, and a top-level value ends the text.
		private void ValueWritten()
		{
			context.ExpectingValue = false;

			if (ctx_stack.Count == 1)
				has_reached_end = true;
		}

		private void PutString(string str)
		{
			writer.Write('"');

			for (int i = 0; i < str.Length; i++) {
				char c = str[i];

				switch (c) {
				case '"':
					writer.Write("\\\"");
					break;
				case '\\':
					writer.Write("\\\\");
					break;
				case '\b':
					writer.Write("\\b");
					break;
				case '\f':
					writer.Write("\\f");
					break;
				case '\n':
					writer.Write("\\n");
					break;
				case '\r':
					writer.Write("\\r");
					break;
				case '\t':
					writer.Write("\\t");
					break;
				default:
					if (c < ' ')
						writer.Write(String.Format(CultureInfo.InvariantCulture, "\\u{0:X4}", (int) c));
					else
						writer.Write(c);
					break;
				}
			}

			writer.Write('"');
		}

		private void PutValue(string text)
		{
			DoValidation(Condition.Value);
			PutSeparator();

			writer.Write(text);

			ValueWritten();
		}

		public override string ToString()
		{
			if (inst_string_builder == null)
				return String.Empty;

			return inst_string_builder.ToString();
		}

		public void Write(bool boolean)
		{
			PutValue(boolean ? "true" : "false");
		}

		/// <summary>
		/// Written in round-trip form; an integral value gets ".0" so that it reads back as a
		/// double.
		/// </summary>
		public void Write(double number)
		{
			string str = number.ToString("R", CultureInfo.InvariantCulture);

			bool integral = str.Length > 0;
			for (int i = 0; i < str.Length; i++) {
				if (!Char.IsDigit(str[i]) && str[i] != '-') {
					integral = false;
					break;
				}
			}

			if (integral)
				str += ".0";

			PutValue(str);
		}

		public void Write(int number)
		{
			PutValue(number.ToString(CultureInfo.InvariantCulture));
		}

		public void Write(long number)
		{
			PutValue(number.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A null string is written as null.
		/// </summary>
		public void Write(string str)
		{
			DoValidation(Condition.Value);
			PutSeparator();

			if (str == null)
				writer.Write("null");
			else
				PutString(str);

			ValueWritten();
		}

		public void WriteArrayEnd()
		{
			DoValidation(Condition.InArray);

			ctx_stack.Pop();
			context = ctx_stack.Peek();

			writer.Write(']');

			ValueWritten();
		}

		public void WriteArrayStart()
		{
			DoValidation(Condition.NotAProperty);
			PutSeparator();

			writer.Write('[');

			context = new WriterContext();
			context.InArray = true;
			ctx_stack.Push(context);
		}

		public void WriteObjectEnd()
		{
			DoValidation(Condition.InObject);

			ctx_stack.Pop();
			context = ctx_stack.Peek();

			writer.Write('}');

			ValueWritten();
		}

		public void WriteObjectStart()
		{
			DoValidation(Condition.NotAProperty);
			PutSeparator();

			writer.Write('{');

			context = new WriterContext();
			context.InObject = true;
			ctx_stack.Push(context);
		}

		public void WritePropertyName(string property_name)
		{
			if (property_name == null)
				throw new ArgumentNullException("property_name");

			DoValidation(Condition.Property);
			PutSeparator();

			PutString(property_name);
			writer.Write(':');

			context.ExpectingValue = true;
		}
	}
}
