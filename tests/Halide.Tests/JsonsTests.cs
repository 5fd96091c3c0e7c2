/*
 * These xunit facts pin down how Halide's JSON helpers behave. They cover JsonPath reads on a
 * JsonElement, key checks, defaults and writes on a JsonObject, serializer settings, parsing,
 * named wrappers and a converter that takes the caller's options. Each fact builds its own input
 * from a literal through Element or Object, so the facts share no state. Expected JSON is compared
 * as exact text, so key order and whitespace are part of each check.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Halide.Tests
{
    public class JsonsTests
    {
        private static JsonElement Element(string json) => JsonDocument.Parse(json).RootElement;
        /// <summary>
        /// The ! asserts that the literal parses to a node, and AsObject throws if the root is not
        /// an object.
        /// </summary>
        private static JsonObject Object(string json) => JsonNode.Parse(json)!.AsObject();

        /// <summary>
        /// PascalCase names let the serializer facts show camel-casing, and Extra carries keys
        /// nested inside a JsonElement.
        /// </summary>
        private sealed class Customer
        {
            public string? FirstName { get; set; }
            public string? Nickname { get; set; }
            public Dictionary<string, int>? ScoreByLevel { get; set; }
            public JsonElement Extra { get; set; }
        }

        [Fact]
        public void GetValueReadsTheFirstMatchAsT()
        {
            // The tags array has two objects, so the path $.tags[*].t has two matches.
            var json = Element("""
                {"name":"Ann","age":41,"big":9000000000,"ratio":0.5,"price":12.34,"ok":true,
                 "born":"2001-02-03T04:05:06","at":"2001-02-03T04:05:06+02:00","tags":[{"t":"a"},{"t":"b"}]}
                """);
            Assert.Equal("Ann", json.GetValue<string>("$.name"));
            Assert.Equal(41, json.GetValue<int>("$.age"));
            Assert.Equal(9000000000L, json.GetValue<long>("$.big"));
            Assert.Equal(0.5, json.GetValue<double>("$.ratio"));
            Assert.Equal(12.34m, json.GetValue<decimal>("$.price"));
            Assert.True(json.GetValue<bool>("$.ok"));
            Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), json.GetValue<DateTime>("$.born"));
            // Only the offset is checked: +02:00 gives two hours.
            Assert.Equal(TimeSpan.FromHours(2), json.GetValue<DateTimeOffset>("$.at").Offset);
            // When there are several matches, a scalar T takes the first one ("a"), while the
            // array type at the next line gathers both.
            Assert.Equal("a", json.GetValue<string>("$.tags[*].t"));
            Assert.Equal(new[] { "a", "b" }, json.GetValue<string[]>("$.tags[*].t"));
            Assert.Equal("Ann", ((JsonElement?)json).GetValue<string>("$.name"));
        }

        [Fact]
        public void GetValueFallsBackToTheDefault()
        {
            // Each value has the wrong JSON kind for the type asked for, or is JSON null, so every
            // read below must fall back.
            var json = Element("""{"flag":"true","one":1,"text":"x","nothing":null}""");
            Assert.Equal("none", json.GetValue("$.missing", "none"));
            // A string "true" is not turned into a bool, so the default comes back.
            Assert.False(json.GetValue("$.flag", false));
            Assert.False(json.GetValue("$.one", false));
            Assert.Equal(7, json.GetValue("$.text", 7));
            Assert.Equal("none", json.GetValue("$.nothing", "none"));
            // A null nullable element gives the default instead of throwing.
            Assert.Equal("none", ((JsonElement?)null).GetValue("$.name", "none"));
        }

        [Fact]
        public void KeyChecksOnAJsonObject()
        {
            // born is DateTime.MinValue, which HasNoValue<DateTime> treats as no value.
            var o = Object("""{"name":"Ann","empty":"","nothing":null,"age":41,"born":"0001-01-01T00:00:00","day":"2001-02-03T00:00:00","child":{"a":1}}""");
            Assert.True(o.Exists("name"));
            Assert.True(o.NotExists("missing"));
            // A key present with JSON null counts as not existing.
            Assert.True(o.NotExists("nothing"));
            Assert.True(o.HasValue<string>("name"));
            Assert.True(o.HasValue<DateTime>("day"));
            Assert.True(o.HasNoValue<string>("missing"));
            Assert.True(o.HasNoValue<string>("empty"));
            Assert.True(o.HasNoValue<DateTime>("born"));
            // A number or an object read as a string counts as no value.
            Assert.True(o.HasNoValue<string>("age"));
            Assert.True(o.HasNoValue<string>("child"));
        }

        [Fact]
        public void ReadsWithAFallbackOnAJsonObject()
        {
            var o = Object("""{"name":"Ann","empty":"","child":{"a":1}}""");
            Assert.Equal("Ann", o.GetValue("name", "none"));
            // An empty string falls back to the default, matching the HasNoValue rule.
            Assert.Equal("none", o.GetValue("empty", "none"));
            Assert.Equal(5, o.GetValue("missing", 5));
            Assert.Equal(1, o.GetObject("child")["a"]!.GetValue<int>());
            // On a missing key GetObject hands back a detached object, so writing into it leaves o
            // unchanged.
            o.GetObject("missing")["x"] = 1;
            Assert.True(o.NotExists("missing"));
        }

        [Fact]
        public void EnsureObjectExistsAddsOnlyWhenAbsentOrNullAndReturnsTheLiveChild()
        {
            var o = Object("""{"settings":null,"kept":{"a":1}}""");
            // The null settings value is replaced, and the returned object is the stored one,
            // since x shows up in the output.
            o.EnsureObjectExists("settings")!["x"] = 1;
            o.EnsureObjectExists("added");
            // An existing object stays as it is, and new keys are appended after the old ones.
            o.EnsureObjectExists("kept");
            Assert.Equal("""{"settings":{"x":1},"kept":{"a":1},"added":{}}""", o.ToJsonString());
        }

        [Fact]
        public void EnsureValueExistsWritesTheDefaultOnlyWhenMissing()
        {
            var o = Object("""{"name":"Ann","count":3}""");
            // The call returns the stored value when the key exists, or else writes the default
            // and returns it.
            Assert.Equal(10, o.EnsureValueExists("size", 10));
            Assert.Equal("Ann", o.EnsureValueExists("name", "Bob"));
            Assert.Equal(3, o.EnsureValueExists("count", 9));
            Assert.Equal("""{"name":"Ann","count":3,"size":10}""", o.ToJsonString());
        }

        [Fact]
        public void DeserializeMatchesNamesCaseInsensitivelyAndAllowsTrailingCommas()
        {
            // FIRSTNAME matches FirstName despite the case, and the comma before the closing brace
            // is accepted.
            var customer = Jsons.Deserialize<Customer>("""{"FIRSTNAME":"Ann","nickname":"A",}""");
            Assert.Equal("Ann", customer!.FirstName);
            Assert.Equal("A", customer.Nickname);
        }

        [Fact]
        public void SerializeCamelCasesNamesKeysAndJsonElementsAndLeavesOutNulls()
        {
            var customer = new Customer
            {
                FirstName = "Ann",
                ScoreByLevel = new() { ["Gold"] = 1 },
                Extra = Element("""{"InnerKey":[{"DeepKey":2}]}"""),
            };
            // The null Nickname is left out, the dictionary key Gold becomes gold, and keys inside
            // Extra are camel-cased through the array.
            var expected = """{"firstName":"Ann","scoreByLevel":{"gold":1},"extra":{"innerKey":[{"deepKey":2}]}}""";
            Assert.Equal(expected, Jsons.Serialize(customer));
            Assert.Equal(expected, Jsons.SerializeToJsonElement(customer)!.Value.GetRawText());
        }

        [Fact]
        public void ParseCamelCasesEveryKeyAndGivesNullForBadInput()
        {
            // Keys are camel-cased at every depth, including inside arrays, and the trailing comma
            // is tolerated.
            Assert.Equal("""{"a":{"bc":1},"list":[{"userName":2}]}""",
                Jsons.Parse("""{"A":{"BC":1},"List":[{"UserName":2}],}""")!.Value.GetRawText());
            // Null, empty and truncated input each give null instead of an exception.
            Assert.Null(Jsons.Parse(null!));
            Assert.Null(Jsons.Parse(""));
            Assert.Null(Jsons.Parse("{\"a\":"));
        }

        [Fact]
        public void CreateNamedJsonElementWrapsTheEntityUnderACamelCasedName()
        {
            // The expected key shows the name camel-cased ("Customer'S" to "customer'S") and then
            // its quote doubled.
            var named = Jsons.CreateNamedJsonElement("Customer'S", new { FirstName = "O'Neil" })!.Value;
            // The serializer writes a quote inside a value as \u0027, so only the name's quote is doubled.
            Assert.Equal("O'Neil", named.GetProperty("customer''S").GetProperty("firstName").GetString());
            // An empty name or a null entity gives null.
            Assert.Null(Jsons.CreateNamedJsonElement("", new { }));
            Assert.Null(Jsons.CreateNamedJsonElement("name", null!));
        }

        [Fact]
        public void CamelCaseAJsonElementAndConvertWithACallersOptions()
        {
            // "Keep" is a value, so only the keys around it change.
            var json = Element("""{"UserName":{"FirstName":"Ann"},"List":["Keep"]}""");
            Assert.Equal("""{"userName":{"firstName":"Ann"},"list":["Keep"]}""", json.ToCamelCaseJson());
            Assert.Equal("Ann", json.ToCamelCase().GetProperty("userName").GetProperty("firstName").GetString());

            // With the caller's options the converter applies their naming policy, which here
            // gives snake_case instead of camel case.
            var options = new JsonSerializerOptions
            {
                Converters = { new JsonElementConverter() },
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            };
            Assert.Equal("""{"user_name":{"first_name":"Ann"},"list":["Keep"]}""", JsonSerializer.Serialize(json, options));
            // Reading leaves keys as written, so "A" stays "A".
            Assert.Equal("""{"A":1}""", JsonSerializer.Deserialize<JsonElement>("""{"A":1}""", options).GetRawText());
        }
    }
}
