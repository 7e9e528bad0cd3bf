/*
 * Registers the link scheme for the current user so that Windows opens such links with this
 * program, unless Package.Installed is true.
 */
using Microsoft.Win32;

namespace Bridge.Windows
{
    internal static class LinkScheme
    {
        public const string Scheme = "playlisttools-bridge";

        public static void Register()
        {
            if (Package.Installed) return;
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:Playlist Tools Bridge");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon"))
                icon.SetValue("", $"\"{Places.Program}\",0");
            // %1 becomes the clicked link, which the program receives quoted as its single
            // argument.
            using (var command = key.CreateSubKey(@"shell\open\command"))
                command.SetValue("", $"\"{Places.Program}\" \"%1\"");
        }
    }
}
