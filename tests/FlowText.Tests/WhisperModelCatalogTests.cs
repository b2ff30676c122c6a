/*
 * Checks that catalog lookup by file name ignores case and returns null for unknown names. It also
 * checks that IsInstalled follows whether the file exists in the models folder, by creating an
 * empty file there and deleting it afterwards.
 */
namespace FlowText.Win.Tests;

public class WhisperModelCatalogTests
{
    [Fact]
    public void FindsModelsAndSeesInstalledFiles()
    {
        Assert.Equal("Base", WhisperModelCatalog.Find("GGML-BASE.BIN")?.DisplayName);
        Assert.Null(WhisperModelCatalog.Find("ggml-unbekannt.bin"));

        const string name = "flowtext-test-modell.bin";
        var path = Path.Combine(AppConfig.ModelsDir, name);
        Assert.False(WhisperModelCatalog.IsInstalled(name));
        Directory.CreateDirectory(AppConfig.ModelsDir);
        File.WriteAllText(path, "");
        try { Assert.True(WhisperModelCatalog.IsInstalled(name)); }
        finally { File.Delete(path); }
    }
}
