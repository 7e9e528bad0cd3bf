/*
 * Fixed paths: the running executable, with a bare file name when the process path is unknown, and
 * the roaming application-data folder that holds the settings and queue files.
 */
namespace Bridge.Windows;

internal static class Places
{
    public static string Program => Environment.ProcessPath ?? "PlaylistToolsBridge.exe";
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PlaylistToolsBridge");
    public static readonly string Settings = Path.Combine(Folder, "settings.json");
    public static readonly string Queue = Path.Combine(Folder, "queue.json");
}
