using System.Diagnostics;
using Bridge.Core;

namespace Bridge.Windows
{
    /// <summary>
    /// Watches desktop programs by process name. The result is cached: processes are enumerated at
    /// most every five seconds per check.
    /// </summary>
    internal static class Programs
    {
        public static Func<bool> Check(string name)
        {
            // Each call to Check gets its own cache, so share the returned function.
            var running = new Remembered<bool>(() => Running(name), TimeSpan.FromSeconds(5));
            return () => running.Value;
        }

        public static bool Running(string name)
        {
            var processes = Process.GetProcessesByName(name);
            // Only the count matters, so the process handles are released at once.
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
    }
}
