using System;
using Halide;

// Reads a JSON document from standard input and a JsonPath from the first argument.
var path = args[0];
var document = Jsons.Parse(Console.In.ReadToEnd());
if (document is null)
{
    Console.WriteLine("not JSON");
    return 1;
}
Console.WriteLine(document.Value.GetRawText());
Console.WriteLine(document.GetValue<string>(path) ?? $"(no string value at {path})");
return 0;
