/*
 * Keeps one shared serializer setup for the model: web defaults, indented output, relaxed
 * escaping, and type metadata resolved only from the generated context.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace TalraRel.RLauncher.Model;

public static class JsonSettings
{
	public static JsonSerializerOptions DefaultJsonSerializerOptions { get; } = new(JsonSerializerDefaults.Web)
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		WriteIndented = true,
		TypeInfoResolver = JsonTypeInfoResolver.Combine(
			ModelJsonSerializerContext.Default
		),
	};

	/// <summary>
	/// A type the context does not know makes GetTypeInfo throw.
	/// </summary>
	public static JsonTypeInfo<T> GetJsonTypeInfo<T>()
	{
		return (JsonTypeInfo<T>)DefaultJsonSerializerOptions.GetTypeInfo(typeof(T));
	}
}
