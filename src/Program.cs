/*
 * Console entry point that lists every catalog model with its size and quality hints, marks the
 * installed ones, then runs the update check.
 */
namespace FlowText.Win;

internal static class Program
{
    private static async Task Main()
    {
        foreach (var e in WhisperModelCatalog.All)
            Console.WriteLine($"{e.DisplayName} ({e.FileName}, {e.SizeHint}): {e.QualityHint}"
                + (WhisperModelCatalog.IsInstalled(e.FileName) ? " — installiert" : ""));

        // Status lines go straight to the console, and a non-null returned message is printed
        // last.
        if (await UpdateService.CheckAndInstallAsync(Console.WriteLine) is { } message)
            Console.WriteLine(message);
    }
}
