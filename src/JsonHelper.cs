/*
 * Wraps Newtonsoft.Json with fixed settings: every write path ends in SerializeToStream with
 * TypeNameHandling.Auto, so $type names appear where a runtime type differs from the declared one.
 * DeserializeFromString, DeserializeFromBytes and DeserializeFromStream accept $type names only
 * from this library's own assembly through OwnTypesBinder, while DeserializeWithBinder lets the
 * caller choose the binder. IsEnabled is shared static state that switches indented output on or
 * off.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

public static class JsonHelper
{
    /// <summary>
    /// Read each time a serializer is built; true gives indented output, false compact.
    /// </summary>
    public static bool IsEnabled { get; set; } = true;

    // The JSON read back may name ("$type") only types of this library.
    private static readonly Newtonsoft.Json.Serialization.ISerializationBinder OwnTypesBinder = new OwnTypesOnlyBinder();

    private sealed class OwnTypesOnlyBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
    {
        public override Type BindToType(string? assemblyName, string typeName)
        {
            // Compares only the simple assembly name; a $type with no assembly part arrives here
            // as null and is rejected too, as is any type from another assembly.
            if (assemblyName != typeof(JsonHelper).Assembly.GetName().Name)
                throw new JsonSerializationException($"Type {typeName}, {assemblyName} is not allowed.");
            return base.BindToType(assemblyName, typeName);
        }
    }

    public static string SerializeToString(object value, bool useRuntimeType = false, int? capacity = null)
    {
        var json = SerializeToBytes(value, useRuntimeType, capacity);
        return Encoding.UTF8.GetString(json);
    }

    public static byte[] SerializeToBytes(object value, bool useRuntimeType = false, int? capacity = null)
    {
        // capacity only presizes the buffer; a negative value makes the MemoryStream constructor
        // throw.
        using var ms = capacity.HasValue ? new MemoryStream(capacity.Value) : new MemoryStream();

        SerializeToStream(ms, value, useRuntimeType);
        // The writer in SerializeToStream has already closed ms, but MemoryStream.ToArray still
        // works on a closed stream.
        return ms.ToArray();
    }

    public static void SerializeToStream(Stream stream, object value, bool useRuntimeType = false)
    {
        Type? objType = useRuntimeType ? value?.GetType() : null;
        // Disposing the StreamWriter also closes the given stream; its default encoding is UTF-8
        // without a byte order mark, which matches the decoding in SerializeToString.
        using var sw = new StreamWriter(stream);
        using var jw = new JsonTextWriter(sw);
        var js = new JsonSerializer
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = IsEnabled ? Formatting.Indented : Formatting.None,
        };

        js.Serialize(jw, value, objType);
        jw.Flush();
    }

    public static T? DeserializeWithBinder<T>(string json, Newtonsoft.Json.Serialization.ISerializationBinder? binder)
    {
        var js = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = IsEnabled ? Formatting.Indented : Formatting.None,
            SerializationBinder = binder,
        };

        return JsonConvert.DeserializeObject<T>(json, js);
    }

    public static T? DeserializeFromString<T>(string json)
    {
        var js = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = IsEnabled ? Formatting.Indented : Formatting.None,
            SerializationBinder = OwnTypesBinder,
        };

        return JsonConvert.DeserializeObject<T>(json, js);
    }

    public static T? DeserializeFromBytes<T>(byte[] serialized)
    {
        using var ms = new MemoryStream(serialized);
        return DeserializeFromStream<T>(ms);
    }

    public static T? DeserializeFromStream<T>(Stream stream)
    {
        using var sr = new StreamReader(stream);
        var js = new JsonSerializer
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = IsEnabled ? Formatting.Indented : Formatting.None,
            SerializationBinder = OwnTypesBinder,
        };

        return (T?)js.Deserialize(sr, typeof(T));
    }
}
