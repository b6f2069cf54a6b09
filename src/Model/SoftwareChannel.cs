/*
 * Pairs what is installed locally with what the binaries service offers, each wrapper deriving its
 * values from whichever side has them.
 */
namespace TalraRel.RLauncher.Model;

public class InstalledSoftwareVersion
{
	public required Version Version { get; set; }
	public required string ReleaseNotesPath { get; set; }
	public required string MainExePath { get; set; }
	public required string FolderPath { get; set; }
}

public class SoftwareVersion
{
	public required InstalledSoftwareVersion? InstalledVersion { get; set; }
	public required BinariesVersionResponse DownloadableVersion { get; set; }

	public Version Version
	{
		get
		{
			// The installed version wins; otherwise the downloadable string is parsed, and a null
			// or unparsable string gives 0.0, e.g. "1.2.3" gives 1.2.3, "beta" gives 0.0.
			return InstalledVersion?.Version ??
			       (Version.TryParse(DownloadableVersion?.Version, out var version)
				       ? version
				       : new Version());
		}
	}
}

public class InstalledSoftwareChannel
{
	public string SoftwareName { get; init; } = string.Empty;
	public string ChannelName { get; init; } = string.Empty;
	public required string IconPath { get; set; }
	public required IEnumerable<InstalledSoftwareVersion> Versions { get; set; }
}

public class SoftwareChannel
{
	public required InstalledSoftwareChannel InstalledChannel { get; set; }
	public required BinariesChannelResponse DownloadableChannel { get; set; }

	/// <summary>
	/// The downloadable name comes first, falling back to the installed one, then to empty.
	/// </summary>
	public string SoftwareName => DownloadableChannel?.SoftwareName ?? InstalledChannel?.SoftwareName ?? string.Empty;

	public string ChannelName => DownloadableChannel?.ChannelName ?? InstalledChannel?.ChannelName ?? string.Empty;

	public required IEnumerable<SoftwareVersion> Versions { get; set; }

	/// <summary>
	/// Appends a channel suffix to the software name: "Release" adds nothing, "Release Candidate"
	/// adds "ReleaseCandidate", anything else is appended as it stands, e.g. "Tool" plus "Alpha"
	/// gives "ToolAlpha".
	/// </summary>
	public string GetChannelInstallFolderName()
	{
		var folderName = SoftwareName;

		folderName += ChannelName switch
		{
			nameof(ReleaseChannel.Release) => string.Empty,
			"Release Candidate" => nameof(ReleaseChannel.ReleaseCandidate),
			nameof(ReleaseChannel.Alpha) => nameof(ReleaseChannel.Alpha),
			_ => ChannelName,
		};

		return folderName;
	}

	public required byte[] Icon { get; set; }
	
	
}
