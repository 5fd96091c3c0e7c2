// Stand-in for the JsonCons.JsonPath package, which the NuGet registry here does not serve. It holds
// only the member that Halide calls and does no querying of its own: the query runs in the served
// package JsonPath.Net 2.2.0.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JsonCons.JsonPath
{
    public static class JsonSelector
    {
        /// <summary>
        /// Every match of path in root, in document order. A JSON null match stays a Null element.
        /// </summary>
        public static IList<JsonElement> Select(JsonElement root, string path)
            => global::Json.Path.JsonPath.Parse(path).Evaluate(JsonSerializer.SerializeToNode(root))
                .Matches.Select(match => JsonSerializer.SerializeToElement(match.Value)).ToList();
    }
}
