using System.Text.Json;

namespace GarriLia.Anonymizer.Core
{
    // The settings: settings.json beside the Maps folder that MapStore uses.
    public sealed class Options
    {
        public static string SettingsPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarriLia Anonymizer", "settings.json");

        // Text replaced wherever it appears in a packet, such as a host or a user name.
        public List<string> CustomValues { get; set; } = new();

        // A missing or unreadable file yields the defaults.
        public static Options Load()
        {
            try { return JsonSerializer.Deserialize<Options>(File.ReadAllText(SettingsPath)) ?? new(); }
            catch { return new(); }
        }
    }
}
