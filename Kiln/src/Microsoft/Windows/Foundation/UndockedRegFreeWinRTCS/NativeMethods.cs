/*
 * Declares a P/Invoke binding for the Windows App Runtime load check.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;
    using global::System.Runtime.Versioning;

    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling binds this exact export name, and the native int result is returned as is.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
