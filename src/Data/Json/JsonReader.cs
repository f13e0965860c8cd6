using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElveRo.CALLAREL.Utils.Data.Json {
	/// <summary>
	/// Reads JSON text one token at a time. Read returns false at the end of the input; Token and
	/// Value then describe the token just read. An invalid character or a token out of place
	/// throws JsonException.
	/// </summary>
	public class JsonReader
	{
		/// <summary>
		/// What the parser takes next.
		/// </summary>
		private enum State
		{
			Value,
			ValueOrArrayEnd,
			Name,
			NameOrObjectEnd,
			Colon,
			CommaOrEnd
		}

		private TextReader reader;
		private int next_char;
		private bool has_next_char;
		private string lexeme;
		private State state;
		private Stack<ParserToken> open;
		private bool end_of_input;
		private JsonToken token;
		private object token_value;

		public JsonReader(string json_text) : this(new StringReader(json_text)) { }

		public JsonReader(TextReader reader)
		{
			this.reader = reader;
			open = new Stack<ParserToken>();
			state = State.Value;
		}

		public JsonToken Token {
			get { return token; }
		}

		/// <summary>
		/// A string, an int, a long, a double or a bool; null for other tokens.
		/// </summary>
		public object Value {
			get { return token_value; }
		}

		/// <summary>
		/// Reads the next token; false at the end of the input.
		/// </summary>
		public bool Read()
		{
			if (end_of_input)
				return false;

			while (true) {
				ParserToken t = NextToken();

				switch (state) {
				case State.Colon:
					if (t != ParserToken.Colon)
						throw new JsonException(t);
					state = State.Value;
					break;

				case State.CommaOrEnd:
					if (open.Count == 0) {
						// Only the end may follow the outermost value.
						if (t != ParserToken.End)
							throw new JsonException(t);
						end_of_input = true;
						SetToken(JsonToken.None, null);
						return false;
					}
					if (t == ParserToken.Comma) {
						state = open.Peek() == ParserToken.ObjectStart ? State.Name : State.Value;
						break;
					}
					if (t == ParserToken.ObjectEnd || t == ParserToken.ArrayEnd)
						return Close(t);
					throw new JsonException(t);

				case State.Name:
				case State.NameOrObjectEnd:
					if (t == ParserToken.String) {
						SetToken(JsonToken.PropertyName, lexeme);
						state = State.Colon;
						return true;
					}
					if (t == ParserToken.ObjectEnd && state == State.NameOrObjectEnd)
						return Close(t);
					throw new JsonException(t);

				default:
					if (t == ParserToken.ArrayEnd && state == State.ValueOrArrayEnd)
						return Close(t);
					ReadValue(t);
					return true;
				}
			}
		}

		private void SetToken(JsonToken token, object value)
		{
			this.token = token;
			token_value = value;
		}

		/// <summary>
		/// Ends the innermost object or array, which must be the one t closes.
		/// </summary>
		private bool Close(ParserToken t)
		{
			ParserToken start = t == ParserToken.ObjectEnd ? ParserToken.ObjectStart : ParserToken.ArrayStart;
			if (open.Peek() != start)
				throw new JsonException(t);

			open.Pop();
			SetToken(t == ParserToken.ObjectEnd ? JsonToken.ObjectEnd : JsonToken.ArrayEnd, null);
			state = State.CommaOrEnd;
			return true;
		}

		private void ReadValue(ParserToken t)
		{
			state = State.CommaOrEnd;

			switch (t) {
			case ParserToken.ObjectStart:
				open.Push(t);
				SetToken(JsonToken.ObjectStart, null);
				state = State.NameOrObjectEnd;
				break;

			case ParserToken.ArrayStart:
				open.Push(t);
				SetToken(JsonToken.ArrayStart, null);
				state = State.ValueOrArrayEnd;
				break;

			case ParserToken.String:
				SetToken(JsonToken.String, lexeme);
				break;

			case ParserToken.Number:
				SetNumber();
				break;

			case ParserToken.True:
			case ParserToken.False:
				SetToken(JsonToken.Boolean, t == ParserToken.True);
				break;

			case ParserToken.Null:
				SetToken(JsonToken.Null, null);
				break;

			default:
				throw new JsonException(t);
			}
		}

		/// <summary>
		/// A number with a fraction or an exponent is a double; others are an int, or a long
		/// where an int is too small, or a double where a long is.
		/// </summary>
		private void SetNumber()
		{
			if (lexeme.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0) {
				int n;
				if (Int32.TryParse(lexeme, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) {
					SetToken(JsonToken.Int, n);
					return;
				}

				long l;
				if (Int64.TryParse(lexeme, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) {
					SetToken(JsonToken.Long, l);
					return;
				}
			}

			SetToken(JsonToken.Double, Double.Parse(lexeme, NumberStyles.Float, CultureInfo.InvariantCulture));
		}

		private int ReadChar()
		{
			if (has_next_char) {
				has_next_char = false;
				return next_char;
			}
			return reader.Read();
		}

		private int PeekChar()
		{
			if (!has_next_char) {
				next_char = reader.Read();
				has_next_char = true;
			}
			return next_char;
		}

		/// <summary>
		/// The lexer: the next token of the input, with the text of a string or a number left
		/// in lexeme.
		/// </summary>
		private ParserToken NextToken()
		{
			int c = ReadChar();
			while (c == ' ' || c == '\t' || c == '\n' || c == '\r')
				c = ReadChar();

			switch (c) {
			case -1:  return ParserToken.End;
			case '{': return ParserToken.ObjectStart;
			case '}': return ParserToken.ObjectEnd;
			case '[': return ParserToken.ArrayStart;
			case ']': return ParserToken.ArrayEnd;
			case ':': return ParserToken.Colon;
			case ',': return ParserToken.Comma;
			case '"':
				ReadString();
				return ParserToken.String;
			case 't':
				ReadWord("rue");
				return ParserToken.True;
			case 'f':
				ReadWord("alse");
				return ParserToken.False;
			case 'n':
				ReadWord("ull");
				return ParserToken.Null;
			}

			if (c == '-' || (c >= '0' && c <= '9')) {
				ReadNumber(c);
				return ParserToken.Number;
			}

			throw new JsonException(c);
		}

		private void ReadWord(string rest)
		{
			foreach (char expected in rest) {
				int c = ReadChar();
				if (c != expected)
					throw new JsonException(c);
			}
		}

		private void ReadString()
		{
			StringBuilder sb = new StringBuilder();

			while (true) {
				int c = ReadChar();
				if (c == -1)
					throw new JsonException(ParserToken.End);
				if (c == '"')
					break;

				if (c == '\\') {
					c = ReadChar();
					switch (c) {
					case '"':
					case '\\':
					case '/': break;
					case 'b': c = '\b'; break;
					case 'f': c = '\f'; break;
					case 'n': c = '\n'; break;
					case 'r': c = '\r'; break;
					case 't': c = '\t'; break;
					case 'u':
						int code = 0;
						for (int i = 0; i < 4; i++) {
							int h = ReadChar();
							int digit = HexValue(h);
							if (digit < 0)
								throw new JsonException(h);
							code = code * 16 + digit;
						}
						c = code;
						break;
					default:
						throw new JsonException(c);
					}
				}

				sb.Append((char) c);
			}

			lexeme = sb.ToString();
		}

		private static int HexValue(int c)
		{
			if (c >= '0' && c <= '9')
				return c - '0';
			if (c >= 'a' && c <= 'f')
				return c - 'a' + 10;
			if (c >= 'A' && c <= 'F')
				return c - 'A' + 10;
			return -1;
		}

		/// <summary>
		/// A sign, an integer part, then an optional fraction and exponent, each with at least
		/// one digit. The character after the number is left unread.
		/// </summary>
		private void ReadNumber(int c)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append((char) c);

			if (c == '-')
				ReadDigits(sb);
			else
				ReadMoreDigits(sb);

			if (PeekChar() == '.') {
				sb.Append((char) ReadChar());
				ReadDigits(sb);
			}

			if (PeekChar() == 'e' || PeekChar() == 'E') {
				sb.Append((char) ReadChar());
				if (PeekChar() == '+' || PeekChar() == '-')
					sb.Append((char) ReadChar());
				ReadDigits(sb);
			}

			lexeme = sb.ToString();
		}

		/// <summary>
		/// One digit or more.
		/// </summary>
		private void ReadDigits(StringBuilder sb)
		{
			int c = ReadChar();
			if (c < '0' || c > '9')
				throw new JsonException(c);

			sb.Append((char) c);
			ReadMoreDigits(sb);
		}

		private void ReadMoreDigits(StringBuilder sb)
		{
			while (PeekChar() >= '0' && PeekChar() <= '9')
				sb.Append((char) ReadChar());
		}
	}
}
