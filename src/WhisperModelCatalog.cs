/*
 * Fixed list of Whisper ggml model files the app knows, with German labels for display, plus
 * lookup by file name and an installed check against AppConfig.ModelsDir.
 */
namespace FlowText.Win;

public static class WhisperModelCatalog
{
    public sealed record Entry(
        string FileName,
        string DisplayName,
        string SizeHint,
        string QualityHint);

    /// <summary>
    /// Ordered from smallest and fastest to largest and most accurate.
    /// </summary>
    public static readonly Entry[] All =
    [
        new("ggml-tiny.bin", "Tiny", "~75 MB", "am schnellsten, einfache Diktate"),
        new("ggml-base.bin", "Base", "~142 MB", "guter Alltags-Kompromiss"),
        new("ggml-small.bin", "Small", "~466 MB", "deutlich genauer, empfohlen ab 8 GB RAM"),
        new("ggml-medium.bin", "Medium", "~1,5 GB", "sehr genau, braucht einen flotten PC"),
        new("ggml-large-v3-turbo.bin", "Large v3 Turbo", "~1,6 GB", "beste Qualität, moderne CPU empfohlen"),
    ];

    /// <summary>
    /// Case-insensitive match on file name; returns null for files not in the list.
    /// </summary>
    public static Entry? Find(string fileName) =>
        All.FirstOrDefault(e => e.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only checks that the file exists in the models folder, not its size or contents.
    /// </summary>
    public static bool IsInstalled(string fileName) =>
        File.Exists(Path.Combine(AppConfig.ModelsDir, fileName));
}
