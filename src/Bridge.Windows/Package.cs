/*
 * Decides once, when the type is initialized, whether the process has a package identity, and only
 * then asks the packaged activation API whether this launch came from the startup task.
 */
using System.Runtime.InteropServices;
using System.Text;
using Windows.ApplicationModel.Activation;

namespace Bridge.Windows;

internal static class Package
{
    private const int NoPackage = 15700;

    public static readonly bool Installed = IsInstalled();

    public static bool StartedWithWindows()
    {
        if (!Installed) return false;
        try { return global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs()?.Kind == ActivationKind.StartupTask; }
        catch (COMException) { return false; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, StringBuilder? name);

    private static bool IsInstalled()
    {
        var length = 0;
        // A zero length with no buffer only probes, and any result other than the no-package code
        // counts as installed.
        return GetCurrentPackageFullName(ref length, null) != NoPackage;
    }
}
