/*
 * Adds the font files embedded under Assets/ms to Avalonia's font manager during app building,
 * registered under the "fonts:ms" key so styles and icons can refer to them.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace TalraRel.RLauncher.FontCollections;

public static class MaterialSymbolsFontCollectionExts
{
	public static AppBuilder WithMaterialSymbolsFont(
		this AppBuilder c)
	{
		return c.ConfigureFonts(fontManager =>
		{
			fontManager.AddFontCollection(new MaterialSymbolsOutlinedFontCollection());
		});
	}
}

public sealed class MaterialSymbolsOutlinedFontCollection : EmbeddedFontCollection
{
	public MaterialSymbolsOutlinedFontCollection()
		: base(
			new Uri("fonts:ms", UriKind.Absolute),
			new Uri("avares://TalraRel.RLauncher/Assets/ms/", UriKind.Absolute))
	{
	}
}
