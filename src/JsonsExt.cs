using System;
using System.Linq;
using JsonCons.JsonPath;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Halide
{
    public static class Jsons
    {
        /// <summary>
        /// Retrieves the value of the tag using a JsonPath expression.
        /// </summary>
        /// <typeparam name="T">typeof(T).EXPECTED = string || int || long || double || decimal || DateTime || bool</typeparam>
        /// <param name="jsonElement"></param>
        /// <param name="jsonPath"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T? GetValue<T>(this JsonElement jsonElement, string jsonPath, T? defaultValue = default)
        {
            var jsonPathResult = JsonSelector.Select(jsonElement, jsonPath);
            if (jsonPathResult.Any() == true)
            {
                // Only the first match is used for scalar types. The string[] case below reads
                // every match instead.
                var value = jsonPathResult[0];
                // A bool is read only from the JSON literals true and false. The string "true" or
                // the number 1 falls through to the default.
                if (typeof(T) == typeof(bool) && value.ValueKind == JsonValueKind.False) return (T)(object)false;
                else if (typeof(T) == typeof(bool) && value.ValueKind == JsonValueKind.True) return (T)(object)true;
                else if (typeof(T) == typeof(int) && value.ValueKind == JsonValueKind.Number) { if (value.TryGetInt32(out int n)) return (T)(object)n; }
                else if (typeof(T) == typeof(long) && value.ValueKind == JsonValueKind.Number) { if (value.TryGetInt64(out long n)) return (T)(object)n; }
                else if (typeof(T) == typeof(double) && value.ValueKind == JsonValueKind.Number) { if (value.TryGetDouble(out double n)) return (T)(object)n; }
                else if (typeof(T) == typeof(decimal) && value.ValueKind == JsonValueKind.Number) { if (value.TryGetDecimal(out decimal n)) return (T)(object)n; }
                else if (typeof(T) == typeof(DateTime) && value.ValueKind == JsonValueKind.String) { if (value.TryGetDateTime(out DateTime n)) return (T)(object)n; }
                else if (typeof(T) == typeof(DateTimeOffset) && value.ValueKind == JsonValueKind.String) { if (value.TryGetDateTimeOffset(out DateTimeOffset n)) return (T)(object)n; }
                else if (typeof(T) == typeof(string) && value.ValueKind == JsonValueKind.String) return (T)(object)(value.GetString()
                    ?? defaultValue as string
                    ?? string.Empty);
                else if (typeof(T) == typeof(string[]) && jsonPathResult.All(o => o.ValueKind is JsonValueKind.String or JsonValueKind.Null)) return (T)(object)jsonPathResult.Select(o => o.GetString() ?? string.Empty).ToArray();
            }
            // This is reached when nothing matches, when the kind does not fit T, or when T is not
            // one of the handled types.
            return defaultValue;
        }
        /// <summary>
        /// A missing element yields defaultValue without running the query.
        /// </summary>
        public static T? GetValue<T>(this JsonElement? jsonElement, string jsonPath, T? defaultValue = default)
            => jsonElement.HasValue ? jsonElement.Value.GetValue<T>(jsonPath, defaultValue) : defaultValue;

        /// <summary>
        /// Does the json object have the specified key/tag?
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool Exists(this JsonObject jsonObject, string key) => jsonObject[key] is not null;
        /// <summary>
        /// The indexer gives null both for an absent key and for a key holding JSON null, so both
        /// count as not existing.
        /// </summary>
        public static bool NotExists(this JsonObject jsonObject, string key)
            => !jsonObject.Exists(key);

        /// <summary>
        /// Does the json object have a non-null value for the specified key/tag?
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool HasValue<T>(this JsonObject jsonObject, string key)
        {
            // The stored value must be readable as T. A number stored under a string key gives
            // false here, and so does an object or an array.
            bool hasValue = (jsonObject[key] as JsonValue)?.TryGetValue<T>(out _) == true;
            if (hasValue)
            {
                // MinValue dates and empty strings count as no value, even though they are present
                // and readable.
                if (typeof(T) == typeof(DateTime)) return jsonObject[key]?.AsValue().GetValue<DateTime>() != DateTime.MinValue;
                else if (typeof(T) == typeof(DateTimeOffset)) return jsonObject[key]?.AsValue().GetValue<DateTimeOffset>() != DateTimeOffset.MinValue;
                else if (typeof(T) == typeof(string)) return jsonObject[key]?.AsValue().GetValue<string>() != string.Empty;
            }
            return hasValue;
        }
        /// <summary>
        /// This is true when the key is absent, holds null, holds a value not readable as T, or
        /// holds one of the empty values treated as missing above.
        /// </summary>
        public static bool HasNoValue<T>(this JsonObject jsonObject, string key) => jsonObject.NotExists(key)
            || jsonObject.HasValue<T>(key) == false;

        public static JsonObject? EnsureObjectExists(this JsonObject jsonObject, string key)
        {
            // A new empty object is added only when the key is absent or null. An existing object
            // is kept with its contents.
            if ((jsonObject is not null) && (jsonObject[key]?.AsObject() is null)) jsonObject[key] = new JsonObject();
            // The returned object is the one stored in jsonObject, so changes made to it show up
            // in the parent.
            return jsonObject?[key]?.AsObject();
        }
        public static T? EnsureValueExists<T>(this JsonObject jsonObject, string key, T defaultValue)
        {
            // An existing value is never overwritten, whatever its type.
            if (jsonObject.NotExists(key))
            {
                if (typeof(T) == typeof(bool)) jsonObject[key] = (bool)(object?)defaultValue!;
                else if (typeof(T) == typeof(int)) jsonObject[key] = (int)(object?)defaultValue!;
                else if (typeof(T) == typeof(long)) jsonObject[key] = (long)(object?)defaultValue!;
                else if (typeof(T) == typeof(double)) jsonObject[key] = (double)(object?)defaultValue!;
                else if (typeof(T) == typeof(decimal)) jsonObject[key] = (decimal)(object?)defaultValue!;
                else if (typeof(T) == typeof(DateTime)) jsonObject[key] = (DateTime)(object?)defaultValue!;
                else if (typeof(T) == typeof(DateTimeOffset)) jsonObject[key] = (DateTimeOffset)(object?)defaultValue!;
                else jsonObject[key] = Convert.ToString(defaultValue) ?? string.Empty;
            }
            // The value is read back as T. This includes a value that was already there before the
            // call.
            return jsonObject[key]!.AsValue().GetValue<T>() ?? defaultValue;
        }
        /// <summary>
        /// This falls back to defaultValue under the same rules as HasValue, so an empty string or
        /// a MinValue date returns the default.
        /// </summary>
        public static T? GetValue<T>(this JsonObject jsonObject, string key, T defaultValue)
            => jsonObject.HasValue<T>(key) ? jsonObject[key]!.AsValue().GetValue<T>() : defaultValue;

        /// <summary>
        /// When the key is missing, a new detached object is returned. Changes to it do not reach
        /// jsonObject.
        /// </summary>
        public static JsonObject GetObject(this JsonObject jsonObject, string key)
            => jsonObject[key]?.AsObject() ?? new JsonObject();

        /// <summary>
        /// Serialize and deserialize a .NET instance from/to a JSON format.
        /// Computationally faster than using Newtonsoft.
        /// Most likely easier to expand & customize than using Newtonsoft JsonConverter classes.
        /// Includes hacking such as property name normalization.
        /// Is interchangeable between zero-property valueTypes such as: new() or string.Empty or default(T) or Array.Empty
        /// JSON is only minified by ignoring JsonElement DefaultValues to avoid ordering JSON string issues needed for cryptographic hashing.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T? Deserialize<T>(string json)
            => JsonSerializer.Deserialize<T>(json ?? string.Empty, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
            });
        /// <summary>
        /// Null members are left out and all names are camel-cased. JsonElement members also have
        /// their inner keys camel-cased by the converter.
        /// </summary>
        public static string Serialize<T>(T entity)
            => JsonSerializer.Serialize(entity, new JsonSerializerOptions()
            {
                Converters = { new JsonElementConverter() }
                ,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                WriteIndented = false,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            });

        /// <summary>
        /// https://learn.microsoft.com/en-us/dotnet/standard/serialization/system-text-json/snippets/deserialization/addingjsonelementsconvertertooptions.cs
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <returns></returns>
        public static JsonElement? SerializeToJsonElement<T>(T entity)
        {
            try
            {
                // The document is disposed at the end of the try, so the result must not reference
                // it directly.
                using var jsonDocument = JsonSerializer.SerializeToDocument(entity, new JsonSerializerOptions()
                {
                    Converters = { new JsonElementConverter() }
                    ,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNameCaseInsensitive = true,
                    WriteIndented = false,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                });
                // ToCamelCase returns a cloned element that does not depend on the disposed
                // document.
                return jsonDocument.RootElement.ToCamelCase();
            }
            catch { return default; }
        }

        /// <summary>
        /// Parse JSON comprising of any valid JSON expression, this expression is read from the DOM.
        /// Behaves nicely with NULL, empty string & invalid JSON.
        ///
        /// Makes use of System.Text.Json package
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsonelement?view=net-7.0
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsonvaluekind?view=net-7.0
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsondocument?view=net-7.0
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsonelement.objectenumerator?view=net-7.0 foreach loops
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsonelement.tryget?view=net-7.0 see page for specific implementations of each type
        /// https://learn.microsoft.com/en-us/dotnet/api/system.text.json.jsonelement.arrayenumerator?view=net-7.0
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static JsonElement? Parse(string json)
        {
            // A null, empty or malformed string throws inside the try and yields null.
            try
            {
                using JsonDocument jsonDocument = JsonDocument.Parse(json, new()
                {
                    AllowTrailingCommas = true,
                });
                // Every object key in the parsed result is camel-cased. For example,
                // {"A":{"BC":1}} becomes {"a":{"bc":1}}.
                return jsonDocument.RootElement.ToCamelCase();
            }
            catch { return default; }
        }

        public static JsonElement? CreateNamedJsonElement(string name, object entity)
        {
            // A null entity, or a null or empty name, yields null.
            if (name is not null && entity is not null && Strings.IsEmpty(name) == false)
            {
                try
                {
                    var serialized = Jsons.Serialize(entity);
                    if (Strings.IsEmpty(serialized)) return default;
                    else return Jsons.Parse("{"
                        + $"\"{Strings.ToCamelCase(Strings.SqlSanitize(name))}\": {Strings.SqlSanitize(serialized)}"
                        + "}");
                }
                catch { return default; }
            }
            return default(JsonElement?);
        }

        /// <summary>
        /// https://stackoverflow.com/questions/58833199/can-system-text-json-be-used-to-convert-an-object-to-a-camelcased-json-string
        /// Converts a JsonElement to a camelCasedJson string.
        ///
        /// I also recommend you only call Serialize once.
        /// The code you contributed in your answer would be rewritten to:
        /// string jsonSring = jsonElement.ToCamelCaseJson();
        /// return jsonSring;
        /// Instead of encoding, decoding and then encoding again just to reformat the JSON string,
        /// it is possible to define your JsonSerializerOptions to encode with camelCase (and make use of the converter).
        /// Then there is only one decode (to JSON payload document) and one encode.
        /// </summary>
        /// <param name="jsonElement"></param>
        /// <returns></returns>
        public static string ToCamelCaseJson(this JsonElement jsonElement)
            => JsonSerializer.Serialize(jsonElement, new JsonSerializerOptions()
            {
                Converters = { new JsonElementConverter() }
                ,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false,
            });

        public static JsonElement ToCamelCase(this JsonElement jsonElement)
        {
            // The element is written out with camel-cased keys and parsed again. For example,
            // {"UserName":1} comes back as {"userName":1}, and so do keys in nested objects and
            // arrays.
            using var jsonDocument = JsonDocument.Parse(jsonElement.ToCamelCaseJson());
            // The document is disposed when this method returns, so the root is cloned. Without
            // the clone the returned element would point into released memory.
            return jsonDocument.RootElement.Clone();
        }
    }

    public sealed class JsonElementConverter : JsonConverter<JsonElement>
    {
        /// <summary>
        /// This is used by the Serialize options, so JsonElement values are written with the active
        /// naming policy applied to their keys.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, JsonElement value, JsonSerializerOptions options)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    var namingPolicy = options.PropertyNamingPolicy;
                    writer.WriteStartObject();
                    foreach (var property in value.EnumerateObject())
                    {
                        // Object keys are renamed here because the serializer does not apply the
                        // naming policy to the properties of a JsonElement. With no policy set,
                        // keys are written unchanged.
                        writer.WritePropertyName(namingPolicy?.ConvertName(property.Name) ?? property.Name);
                        Write(writer, property.Value, options);
                    }
                    writer.WriteEndObject();
                    break;

                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    // Arrays are written in order, and each item is recursed into so that objects
                    // nested in arrays are renamed too.
                    foreach (var item in value.EnumerateArray()) Write(writer, item, options);
                    writer.WriteEndArray();
                    break;

                case JsonValueKind.Undefined:
                case JsonValueKind.String:
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                case JsonValueKind.Null:
                default:
                    // Scalars are copied as they are. String values are not renamed, only property
                    // names are.
                    value.WriteTo(writer);
                    break;
            }
        }

        public override JsonElement Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            // The reader's document is disposed at the end of this method, so a clone is returned
            // that outlives it.
            return document.RootElement.Clone();
        }
    }
}
