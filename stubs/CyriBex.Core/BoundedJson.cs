// Stand-in for the CyriBex.Core bounded JSON reader (BoundedJson): System.Text.Json reads the text, within a size and depth bound, into dictionaries, lists, doubles, strings, booleans and nulls.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace CyriBex.Core
{
    public static class BoundedJson
    {
        public static bool TryParse(string text, int maxBytes, int maxDepth, bool refuseDuplicateKeys, out object value, out string error)
        {
            value = null;
            error = null;
            if (text == null || Encoding.UTF8.GetByteCount(text) > maxBytes) { error = "json too large"; return false; }
            try
            {
                using (var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = maxDepth }))
                    value = Convert(document.RootElement, refuseDuplicateKeys);
                return true;
            }
            catch (Exception e) when (e is JsonException || e is FormatException) { error = e.Message; return false; }
        }

        private static object Convert(JsonElement element, bool refuseDuplicateKeys)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var map = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var property in element.EnumerateObject())
                    {
                        if (refuseDuplicateKeys && map.ContainsKey(property.Name)) throw new FormatException("duplicate key " + property.Name);
                        map[property.Name] = Convert(property.Value, refuseDuplicateKeys);
                    }
                    return map;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray()) list.Add(Convert(item, refuseDuplicateKeys));
                    return list;
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.Number: return element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
