/*
 * Wraps a mod configuration with its preview image and install flag, and derives the text a mod
 * card displays from them.
 */
namespace DormeTec.Models;

public sealed class ModCardViewModel
{
    public required ModConfiguration Mod { get; init; }

    public required string PreviewImagePath { get; init; }

    public required bool IsInstalled { get; init; }

    public string Name => Mod.Name;

    public string Description => Mod.Description;

    /// <summary>
    /// A blank or whitespace-only category falls back to the fixed label «Другое» (Other).
    /// </summary>
    public string Category => string.IsNullOrWhiteSpace(Mod.Category) ? "Другое" : Mod.Category;

    public string VersionText => "v" + Mod.Version;

    public string SizeText => Mod.SizeText;

    public string MetaText => "v" + Mod.Version + "  ·  " + Mod.SizeText;

    public string StatusText => IsInstalled ? "ВКЛЮЧЕНО" : "УСТАНОВИТЬ";

    public string ActionText => IsInstalled ? "УДАЛИТЬ" : "↓  УСТАНОВИТЬ";
}
