/*
 * Tests JsonData as a value built in code and written as JSON text, and JsonWriter's checks on the
 * order of calls. Adding values makes a JsonData an array, setting keys makes it an object, and a
 * value of one kind refuses the calls of another. ToJson either returns the text or writes into a
 * given JsonWriter, so a value can be nested inside a document the caller has opened.
 */
using System;
using System.Collections;
using System.IO;
using ElveRo.CALLAREL.Utils.Data.Json;
using Xunit;

namespace ElveRo.CALLAREL.Utils.Tests.Json
{
    public class JsonDataTests
    {
        [Fact]
        public void JsonDataBuiltInCodeIsWrittenAsJsonText()
        {
            JsonData list = new JsonData();
            // 1L << 40 is 1099511627776, beyond the range of int, and is written in full.
            list.Add(new JsonData(1L << 40));
            // A whole double keeps its ".0", so it stays apart from an integer in the text.
            list.Add(2.0);
            list.Add(0.1);
            list.Add(null);
            // A null and an empty JsonData are both written as null, and the null becomes a value
            // of type None.
            list.Add(new JsonData());

            JsonData data = new JsonData();
            data["text"] = new JsonData("say \"hi\"\\/\b\f\n\r\t\u0001");
            data["n"] = new JsonData(0);
            data["list"] = list;
            ((IDictionary) data)["ok"] = true;
            // Replacing "n" keeps its first place: the expected text has "n" second, holding -7.
            data["n"] = new JsonData(-7);
            ((IDictionary) data)["empty"] = new JsonData();
            ((IJsonWrapper) data["empty"]).SetJsonType(JsonType.Object);

            string json = "{\"text\":\"say \\\"hi\\\"\\\\/\\b\\f\\n\\r\\t\\u0001\",\"n\":-7,"
                + "\"list\":[1099511627776,2.0,0.1,null,null],\"ok\":true,\"empty\":{}}";
            Assert.Equal(json, data.ToJson());
            Assert.Equal(JsonType.None, list[3].GetJsonType());

            StringWriter text = new StringWriter();
            JsonWriter writer = new JsonWriter(text);
            writer.WriteArrayStart();
            data["list"].ToJson(writer);
            // A JsonData holding a null string is written as null.
            new JsonData((string) null).ToJson(writer);
            writer.WriteArrayEnd();
            Assert.Equal("[[1099511627776,2.0,0.1,null,null],null]", text.ToString());
        }

        // Each step of calls is written in turn: { } [ ] open and close, p a property name,
        // v a value; every step but the last is accepted, the last is refused.
        [Theory]
        [InlineData("{v")]
        [InlineData("}")]
        [InlineData("[}")]
        [InlineData("{pv]")]
        [InlineData("{p}")]
        [InlineData("[p")]
        [InlineData("{pp")]
        [InlineData("[v]v")]
        [InlineData("{pv}}")]
        [InlineData("vv")]
        public void WriterRefusesACallOutOfPlace(string steps)
        {
            JsonWriter writer = new JsonWriter();
            for (int i = 0; i < steps.Length; i++)
            {
                // Record.Exception returns what each step threw, or null, so every step can be
                // checked in turn.
                Exception error = Record.Exception(delegate { Step(writer, steps[i]); });
                if (i < steps.Length - 1)
                    Assert.Null(error);
                else
                    Assert.IsType<JsonException>(error);
            }
        }

        private static void Step(JsonWriter writer, char step)
        {
            switch (step)
            {
                case '{': writer.WriteObjectStart(); break;
                case '}': writer.WriteObjectEnd(); break;
                case '[': writer.WriteArrayStart(); break;
                case ']': writer.WriteArrayEnd(); break;
                case 'p': writer.WritePropertyName("a"); break;
                default: writer.Write(1); break;
            }
        }

        [Fact]
        public void ValueOfAnotherKindIsRefused()
        {
            JsonData number = new JsonData(5);
            Assert.Equal(5, number.GetInt());
            // A value held as int refuses GetLong, so reads must use the exact kind that was
            // stored.
            Assert.Throws<InvalidOperationException>(delegate { number.GetLong(); });
            Assert.Throws<InvalidOperationException>(delegate { number.GetString(); });
            Assert.Throws<InvalidOperationException>(delegate { number.Add(1); });

            JsonData obj = new JsonData();
            obj["a"] = new JsonData(true);
            Assert.Throws<InvalidOperationException>(delegate { obj.Add(1); });
            // An object refuses the list's Clear, just as an array refuses a string key below.
            Assert.Throws<InvalidOperationException>(delegate { ((IList) obj).Clear(); });

            JsonData array = new JsonData();
            array.Add("x");
            Assert.Throws<InvalidOperationException>(delegate { ((IDictionary) array)["a"] = 1; });
            Assert.Throws<InvalidOperationException>(delegate { array[0].GetBoolean(); });
        }
    }
}
