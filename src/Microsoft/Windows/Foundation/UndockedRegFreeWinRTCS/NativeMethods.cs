/*
 * P/Invoke into Microsoft.WindowsAppRuntime.dll. ExactSpelling binds the exact export name, and
 * PreserveSig returns its int unchanged.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
