// Stand-in for the company's binaries server, which can't be had here. It serves a data folder
// (the "data" setting, by default ./data beside this file) laid out as
// <SoftwareName>/<ChannelName>/icon.ico and <SoftwareName>/<ChannelName>/<version>/{CHANGELOG.md,*.7z},
// plus rlauncher/ as the launcher's own Velopack feed. Start it with
// dotnet run --project stubs/BinariesServer -- --urls http://localhost:5080

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
const string feedFolder = "rlauncher";

IEnumerable<DirectoryInfo> Folders(string path) =>
    Directory.Exists(path) ? new DirectoryInfo(path).EnumerateDirectories().OrderBy(x => x.Name, StringComparer.Ordinal) : [];

string Fragment(params string[] parts) => string.Join('/', parts.Select(Uri.EscapeDataString));

// Scanned at each request, so adding or removing a version folder shows at once.
app.MapGet("/binaries", () => new
{
    channels = Folders(data).Where(x => x.Name != feedFolder).SelectMany(software => Folders(software.FullName).Select(channel => new
    {
        softwareName = software.Name,
        channelName = channel.Name,
        iconFragment = File.Exists(Path.Combine(channel.FullName, "icon.ico")) ? Fragment("icons", software.Name, channel.Name) : null,
        versions = Folders(channel.FullName).Select(version => new
        {
            version = version.Name,
            releaseNotesFragment = File.Exists(Path.Combine(version.FullName, "CHANGELOG.md")) ? Fragment("notes", software.Name, channel.Name, version.Name) : null,
            packages = version.EnumerateFiles("*.7z").OrderBy(x => x.Name, StringComparer.Ordinal).Select(package => new
            {
                name = package.Name,
                isPortable = package.Name.Contains("-portable", StringComparison.OrdinalIgnoreCase),
                isSigned = package.Name.Contains("-signed", StringComparison.OrdinalIgnoreCase),
            }),
        }),
    })),
});

app.MapGet("/binaries/{name}", (string name) =>
{
    var package = Folders(data).Where(x => x.Name != feedFolder)
        .SelectMany(software => Folders(software.FullName)).SelectMany(channel => Folders(channel.FullName))
        .Select(version => Path.Combine(version.FullName, Path.GetFileName(name)))
        .FirstOrDefault(File.Exists);
    return package is null ? Results.NotFound() : Results.File(package, "application/x-7z-compressed", name);
});

IResult FileIn(string contentType, params string[] parts)
{
    var path = Path.GetFullPath(Path.Combine([data, .. parts]));
    return path.StartsWith(data + Path.DirectorySeparatorChar) && File.Exists(path) ? Results.File(path, contentType) : Results.NotFound();
}

app.MapGet("/icons/{software}/{channel}", (string software, string channel) =>
    FileIn("image/x-icon", software, channel, "icon.ico"));

app.MapGet("/notes/{software}/{channel}/{version}", (string software, string channel, string version) =>
    FileIn("text/markdown; charset=utf-8", software, channel, version, "CHANGELOG.md"));

app.MapGet("/rlauncher/{**file}", (string file) => FileIn("application/octet-stream", feedFolder, file));

app.Run();
