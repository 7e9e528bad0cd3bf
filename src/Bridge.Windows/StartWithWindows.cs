/*
 * Turns starting at sign-in on or off, through the package's StartupTask when Package.Installed is
 * true, or else through a Run key value that launches the program with --background.
 */
using Microsoft.Win32;

namespace Bridge.Windows
{
    internal static class StartWithWindows
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "Playlist Tools Bridge";

        public static async Task SetAsync(bool on)
        {
            if (Package.Installed)
            {
                var task = await global::Windows.ApplicationModel.StartupTask.GetAsync("PlaylistToolsBridge");
                if (on) await task.RequestEnableAsync();
                else task.Disable();
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Deleting a missing value is not an error, so turning it off twice is harmless.
            if (on) key.SetValue(Name, $"\"{Places.Program}\" --background");
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
