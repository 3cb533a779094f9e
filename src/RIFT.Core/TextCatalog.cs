/*
 * Translates Turkish source strings to English through a JSON catalog embedded in the assembly and
 * keyed by the exact Turkish text. The language setting is shared across the process through
 * volatile reads and writes, and any value other than "en" is stored as "tr".
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RIFT.Core;

public static class TextCatalog
{
	private static string language = "tr";
	public static string Language { get => Volatile.Read(ref language); set => Volatile.Write(ref language, value == "en" ? "en" : "tr"); }
	public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "tr-TR");
	/// <summary>
	/// The catalog is loaded during type initialization, so a missing resource, a non-string value
	/// or a duplicate key makes every member of this class throw.
	/// </summary>
	public static IReadOnlyDictionary<string, string> English { get; } = Load();

	private static Dictionary<string, string> Load()
	{
		using var source = typeof(TextCatalog).Assembly.GetManifestResourceStream("RIFT.Core.English.json") ?? throw new InvalidDataException("Language catalog missing");
		using var document = JsonDocument.Parse(source, new JsonDocumentOptions { MaxDepth = 2 });
		if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Language catalog must be a string dictionary");
		var result = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var property in document.RootElement.EnumerateObject())
			if (property.Value.ValueKind != JsonValueKind.String || !result.TryAdd(property.Name, property.Value.GetString()!)) throw new InvalidDataException("Invalid or duplicate language catalog entry: " + property.Name);
		return result;
	}

	/// <summary>
	/// When English is selected but has no entry, the Turkish text is returned unchanged.
	/// </summary>
	public static string T(string text) => Language == "en" && English.TryGetValue(text, out var value) ? value : text;
	public static string F(string text, params object[] values) => string.Format(Culture, T(text), values);

	/// <summary>
	/// Returns "L_" followed by the first 16 hex digits of the text's UTF-8 SHA-256, which is 64
	/// bits of the hash.
	/// </summary>
	public static string ResourceKey(string text)
	{
		var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
		return "L_" + hash[..16];
	}
}
