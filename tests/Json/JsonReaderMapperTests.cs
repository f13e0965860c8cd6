/*
 * Tests JsonReader's stream of tokens, JsonMapper's conversion of JSON text into JsonData or into
 * classes and back, registered exporters and importers, and the messages given for bad input.
 * Inner, Outer, Point and Shape are the target types, and Inner mixes a public field with a
 * property backed by a private field, so both kinds of member are filled by name. Outer's members
 * cover a nested class, an array, a list, a dictionary, narrow numbers and a raw JsonData.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ElveRo.CALLAREL.Utils.Data.Json;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.Json
{
    public class JsonReaderMapperTests
    {
        public class Inner
        {
            private bool on;
            public string Name;

            public bool On
            {
                get { return on; }
                set { on = value; }
            }
        }

        public class Outer
        {
            public Inner Child;
            public int[] Ids;
            public List<string> Tags;
            public Dictionary<string, long> Counts;
            public byte Small;
            public float Ratio;
            public JsonData Extra;
        }

        public class Point
        {
            public int X;
            public int Y;
        }

        public class Shape
        {
            public Point At;
        }

        [Fact]
        public void ReaderReadsTokenByToken()
        {
            // Whitespace between tokens includes spaces, CR, LF and tab.
            JsonReader reader = new JsonReader(new StringReader(
                "{\"a\" : [1, -2147483649, 2.5e-1, true, null, \"s\"],\r\n\t\"b\":{}}"));
            // Pairs of token and value: -2147483649 is one below int.MinValue, so it comes as
            // Long, 2.5e-1 comes as Double 0.25, and structural tokens have a null value.
            object[] expected = {
                JsonToken.ObjectStart, null, JsonToken.PropertyName, "a", JsonToken.ArrayStart, null,
                JsonToken.Int, 1, JsonToken.Long, -2147483649L, JsonToken.Double, 0.25,
                JsonToken.Boolean, true, JsonToken.Null, null, JsonToken.String, "s", JsonToken.ArrayEnd, null,
                JsonToken.PropertyName, "b", JsonToken.ObjectStart, null, JsonToken.ObjectEnd, null,
                JsonToken.ObjectEnd, null
            };
            for (int i = 0; i < expected.Length; i += 2)
            {
                Assert.True(reader.Read());
                Assert.Equal(expected[i], reader.Token);
                Assert.Equal(expected[i + 1], reader.Value);
            }
            // Past the last token Read returns false, and keeps doing so on further calls.
            Assert.False(reader.Read());
            Assert.False(reader.Read());
        }

        [Fact]
        public void ToObjectReadsJsonData()
        {
            IDictionary data = JsonMapper.ToObject(
                "{\"s\":\"q\\\"\\\\\\/\\b\\f\\n\\r\\t\\u00e9\\u20AC\"," +
                "\"n\":[2147483647,2147483648,9223372036854775808,-1.5E2]," +
                "\"o\":{\"t\":false,\"a\":[]}}");
            Assert.Equal("q\"\\/\b\f\n\r\t\u00e9\u20ac", ((IJsonWrapper) data["s"]).GetString());

            IList n = (IList) data["n"];
            Assert.Equal(2147483647, ((IJsonWrapper) n[0]).GetInt());
            Assert.Equal(2147483648L, ((IJsonWrapper) n[1]).GetLong());
            // 9223372036854775808 is one above long.MaxValue, so it can only be held as a double.
            Assert.Equal(9223372036854775808.0, ((IJsonWrapper) n[2]).GetDouble());
            Assert.Equal(-150.0, ((IJsonWrapper) n[3]).GetDouble());

            IDictionary o = (IDictionary) data["o"];
            Assert.False(((IJsonWrapper) o["t"]).GetBoolean());
            Assert.Equal(JsonType.Array, ((IJsonWrapper) o["a"]).GetJsonType());
        }

        [Fact]
        public void ToObjectFillsAClassAndToJsonWritesItBack()
        {
            // On comes before Name here though Name is declared first, and ToJson must write that
            // same order back.
            string json = "{\"Child\":{\"On\":true,\"Name\":\"a\"},\"Ids\":[1,2],\"Tags\":[\"x\",\"y\"]," +
                "\"Counts\":{\"k\":5000000000,\"m\":-1},\"Small\":200,\"Ratio\":0.25,\"Extra\":[1,\"z\"]}";
            // A member that Outer lacks is skipped.
            Outer outer = JsonMapper.ToObject<Outer>("{\"Gone\":{\"g\":[1,{}]}," + json.Substring(1));

            Assert.True(outer.Child.On);
            Assert.Equal("a", outer.Child.Name);
            Assert.Equal(new int[] { 1, 2 }, outer.Ids);
            Assert.Equal(new string[] { "x", "y" }, outer.Tags);
            // 5000000000 exceeds int and fills a dictionary of long.
            Assert.Equal(5000000000L, outer.Counts["k"]);
            Assert.Equal((byte) 200, outer.Small);
            Assert.Equal(0.25f, outer.Ratio);
            // Extra takes the array as JsonData, unchanged.
            Assert.Equal(2, ((IList) outer.Extra).Count);
            // The written text equals the input without the skipped "Gone" member.
            Assert.Equal(json, JsonMapper.ToJson(outer));
        }

        [Fact]
        public void RegisteredExporterAndImporterAreUsed()
        {
            JsonMapper.RegisterExporter<Point>(delegate (Point p, JsonWriter writer)
            {
                writer.Write(p.X + ";" + p.Y);
            });
            JsonMapper.RegisterImporter<string, Point>(delegate (string s)
            {
                string[] parts = s.Split(';');
                Point p = new Point();
                p.X = int.Parse(parts[0]);
                p.Y = int.Parse(parts[1]);
                return p;
            });

            Shape shape = new Shape();
            shape.At = new Point();
            shape.At.X = 3;
            shape.At.Y = 4;
            // The exporter writes a Point as one string, "3;4", and the importer turns that string
            // back into a Point.
            Assert.Equal("{\"At\":\"3;4\"}", JsonMapper.ToJson(shape));
            Assert.Equal(4, JsonMapper.ToObject<Shape>("{\"At\":\"3;4\"}").At.Y);
        }

        /// <summary>
        /// Errors within a token name the character and errors in the order of tokens name the
        /// token; "-.5" lacks a digit after the minus, "1 2" has a second top-level value, and
        /// "[1,[2]" reaches End while the outer array is still open.
        /// </summary>
        [Theory]
        [InlineData("[1,x]", "character 'x'")]
        [InlineData("{\"a\":tru}", "character '}'")]
        [InlineData("\"\\q\"", "character 'q'")]
        [InlineData("-.5", "character '.'")]
        [InlineData("[,1]", "token 'Comma'")]
        [InlineData("[1,]", "token 'ArrayEnd'")]
        [InlineData("{\"a\" 1}", "token 'Number'")]
        [InlineData("[1}", "token 'ObjectEnd'")]
        [InlineData("1 2", "token 'Number'")]
        [InlineData("[1,[2]", "token 'End'")]
        public void InvalidInputThrows(string json, string message)
        {
            JsonReader reader = new JsonReader(json);
            JsonException e = Assert.Throws<JsonException>(delegate
            {
                while (reader.Read())
                {
                }
            });
            Assert.Contains(message, e.Message);
        }

        /// <summary>
        /// 300 overflows a byte, 1.5 is not whole, a string is not a number, and null cannot be a
        /// byte; the rest put an object into an array, an array into a class, a number into a
        /// string list and a boolean into a long.
        /// </summary>
        [Theory]
        [InlineData("{\"Small\":300}")]
        [InlineData("{\"Small\":1.5}")]
        [InlineData("{\"Small\":\"1\"}")]
        [InlineData("{\"Small\":null}")]
        [InlineData("{\"Ids\":{}}")]
        [InlineData("{\"Child\":[]}")]
        [InlineData("{\"Tags\":[1]}")]
        [InlineData("{\"Counts\":{\"k\":true}}")]
        public void ValueThatCannotBecomeTheTargetTypeThrows(string json)
        {
            Assert.Throws<JsonException>(delegate { JsonMapper.ToObject<Outer>(json); });
        }
    }
}
