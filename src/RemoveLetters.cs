/*
 * Json.NET converter for strings that keeps only digits and hyphens when reading JSON, and writes
 * values back unchanged.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Finch
{
    internal class RemoveLetters : JsonConverter<string>
    {
        public override string ReadJson(JsonReader reader, Type objectType, string existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A null token value gives null. Other values go through ToString first, so "(555)
            // 123-4567" becomes "555123-4567".
            return reader.Value == null ? null : StripLetters(reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, string value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }

        public static string StripLetters(string str)
        {
            // Char.IsDigit also accepts non-ASCII Unicode decimal digits.
            return new string(str.Where(c => Char.IsDigit(c) || c == '-').ToArray());
        }
    }
}
