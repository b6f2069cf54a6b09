/*
 * Source-generated regular expressions that recognise folder names by pattern, each built once
 * into a shared static instance.
 */
using System.Text.RegularExpressions;

namespace TalraRel.RLauncher.Services;

public static partial class Regexes
{
    /// <summary>
    /// The suffix must run to a word boundary, and the lookbehinds then reject names ending in
    /// RLauncher, SoftwareDeployer or OLD: SoftwareX matches, SoftwareOLD fails.
    /// </summary>
    [GeneratedRegex(@"(Software)([a-zA-Z0-9]*)\b(?<!RLauncher)\b(?<!SoftwareDeployer)(?<!OLD)", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex CreateLocalFolderNameRegex();

    /// <summary>
    /// Version.1.2.3 yields groups 1, 2 and 3.
    /// </summary>
    [GeneratedRegex(@"Version\.(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex CreateServerFolderNameRegex();

    [GeneratedRegex(@"app-(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex CreateInstallFolderNameRegex();
    
    public static Regex LocalFolderNameRegex { get; } = CreateLocalFolderNameRegex();

    private static readonly Regex serverFolderNameRegex = CreateServerFolderNameRegex();

    public static Regex InstallFolderNameRegex { get; } = CreateInstallFolderNameRegex();
}
