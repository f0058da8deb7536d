// Stands in for the maker's utility library (Westwind.Utilities): only the members this program calls.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Westwind.Utilities;

/// <summary>
/// JSON file helpers built on Newtonsoft.Json.
/// </summary>
public static class JsonSerializationUtils
{
    /// <summary>
    /// Writes the value as JSON to the file, indented when <paramref name="formatJsonOutput"/> is set and
    /// with camelCase property names when <paramref name="camelCase"/> is set. Returns false on failure
    /// unless <paramref name="throwExceptions"/> is set.
    /// </summary>
    public static bool SerializeToFile(object value, string filename, bool throwExceptions = false,
        bool formatJsonOutput = false, bool camelCase = false)
    {
        try
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = formatJsonOutput ? Formatting.Indented : Formatting.None
            };
            if (camelCase)
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            File.WriteAllText(filename, JsonConvert.SerializeObject(value, settings));
            return true;
        }
        catch
        {
            if (throwExceptions)
                throw;
            return false;
        }
    }

    /// <summary>
    /// Reads a value of type T from a JSON file; default when the file can't be read or parsed.
    /// </summary>
    public static T DeserializeFromFile<T>(string filename)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filename));
        }
        catch
        {
            return default;
        }
    }
}
