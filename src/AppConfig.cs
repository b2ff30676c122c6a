/*
 * Gives the folder under the user's local application data where Whisper model files live.
 */
namespace FlowText.Win;

public static class AppConfig
{
    // Ordner mit den Whisper-Modelldateien.
    public static string ModelsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlowText", "models");
}
