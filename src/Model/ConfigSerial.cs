using System.Text.Json;

namespace TalraRel.RLauncher.Model;

/// <summary>
/// The launcher's saved settings, kept as JSON in {ApplicationData}/RLauncher/config.json.
/// </summary>
public class ConfigSerial
{
	/// <summary>
	/// Empty means the system culture (English resources).
	/// </summary>
	public string Culture { get; set; } = string.Empty;

	/// <summary>
	/// Empty means the local application data folder.
	/// </summary>
	public string InstallFolder { get; set; } = string.Empty;

	public string ServerUrl { get; set; } = "http://localhost:5080/";

	public static string DefaultConfigPath =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RLauncher", "config.json");

	/// <summary>
	/// A missing or unreadable file gives the default settings.
	/// </summary>
	public static ConfigSerial LoadDefaultConfig()
	{
		try
		{
			using var stream = File.OpenRead(DefaultConfigPath);
			return JsonSerializer.Deserialize(stream, JsonSettings.GetJsonTypeInfo<ConfigSerial>()) ?? new();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return new();
		}
	}

	/// <summary>
	/// Does not resume on the caller's context, so callers on the UI thread may block on it.
	/// </summary>
	public static async Task SaveDefaultConfig(ConfigSerial config)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(DefaultConfigPath)!);
		using var stream = File.Create(DefaultConfigPath);
		await JsonSerializer.SerializeAsync(stream, config, JsonSettings.GetJsonTypeInfo<ConfigSerial>()).ConfigureAwait(false);
	}
}
