using System.Text.Json;

namespace Halide
{
    public static class Strings
    {
        /// <summary>
        /// Null and the empty string both count as empty.
        /// </summary>
        public static bool IsEmpty(string? value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// The same rule as the serializer's names, so "CustomerInfo" becomes "customerInfo".
        /// </summary>
        public static string ToCamelCase(string value) => JsonNamingPolicy.CamelCase.ConvertName(value);

        /// <summary>
        /// Every single quote is doubled, as in a SQL string literal. Valid JSON stays valid.
        /// </summary>
        public static string SqlSanitize(string value) => value.Replace("'", "''");
    }
}
