/*
 * Declares a native call into the Windows App Runtime library that ensures the runtime is loaded
 * for reg-free WinRT use.
 */
using System.Runtime.InteropServices;

// Undock from Windows App Runtime reg-free
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
