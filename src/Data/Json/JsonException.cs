/*
 * Exception raised for JSON parse errors; the internal constructors build the message from the
 * offending parser token or input character, with or without an inner exception.
 */
using System;

namespace ElveRo.CALLAREL.Utils.Data.Json {
    public class JsonException : ApplicationException
	{
		public JsonException() : base() { }
		
		internal JsonException(ParserToken token) :
			base (String.Format (
					"Invalid token '{0}' in input string", token)) { }
		
		internal JsonException(ParserToken token,
							   Exception inner_exception) :
			base (String.Format ("Invalid token '{0}' in input string", token),
				  inner_exception) { }
		
		/// <summary>
		/// The character arrives as an int and is cast to char for the message; for example, 65 is
		/// shown as 'A'.
		/// </summary>
		internal JsonException(int c) :
			base (String.Format (
					"Invalid character '{0}' in input string", (char) c)) { }
		
		internal JsonException(int c, Exception inner_exception) :
			base (String.Format (
					"Invalid character '{0}' in input string", (char) c),
				  inner_exception) { }
		
		public JsonException(String message) : base(message) {}
		
		public JsonException(String message, Exception inner_exception) : base(message, inner_exception) {}
	}
}
