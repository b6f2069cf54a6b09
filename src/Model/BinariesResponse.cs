/*
 * Plain data shapes for the binaries answer: a response holds channels, each channel holds
 * versions, and each version holds downloadable packages. Every list and required string starts
 * empty, not null.
 */
namespace TalraRel.RLauncher.Model;

/// <summary>
/// The binaries server's answer to GET binaries.
/// </summary>
public class BinariesResponse
{
	public List<BinariesChannelResponse> Channels { get; set; } = [];
}

public class BinariesChannelResponse
{
	public string SoftwareName { get; set; } = string.Empty;
	public string ChannelName { get; set; } = string.Empty;
	/// <summary>
	/// Relative request path for the channel's icon; null or blank makes SoftwareIconsService
	/// return no icon.
	/// </summary>
	public string? IconFragment { get; set; }
	public List<BinariesVersionResponse> Versions { get; set; } = [];
}

public class BinariesVersionResponse
{
	public string Version { get; set; } = string.Empty;
	public string? ReleaseNotesFragment { get; set; }
	public List<BinaryPackageResponse> Packages { get; set; } = [];
}

public class BinaryPackageResponse
{
	public string Name { get; set; } = string.Empty;
	public bool IsPortable { get; set; }
	public bool IsSigned { get; set; }
}
