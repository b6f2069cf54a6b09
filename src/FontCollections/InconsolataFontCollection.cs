/*
 * Registers an embedded font collection with Avalonia while the app is being built, so fonts
 * stored under Assets/fonts-mono are reachable through the "fonts:mono" key.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace TalraRel.RLauncher.FontCollections;

public static class InconsolataFontCollectionExt
{
	public static AppBuilder WithInconsolataFont(
		this AppBuilder c)
	{
		return c.ConfigureFonts(fontManager =>
		{
			fontManager
				.AddFontCollection(new InconsolataFontCollection());
		});
	}
}

public sealed class InconsolataFontCollection : EmbeddedFontCollection
{
	/// <summary>
	/// The first URI is the key the collection is registered under, the second the asset folder its
	/// font files are loaded from.
	/// </summary>
	public InconsolataFontCollection()
		: base(
			new Uri("fonts:mono", UriKind.Absolute),
			new Uri("avares://TalraRel.RLauncher/Assets/fonts-mono/", UriKind.Absolute))
	{
	}
}
