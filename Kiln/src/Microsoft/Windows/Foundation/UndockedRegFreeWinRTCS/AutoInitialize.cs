/*
 * Points the Windows App Runtime at the application's own folder and process, then makes sure the
 * runtime is loaded.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.CompilerServices;

    /// <summary>Static initializer for UndockedRegFreeWinRTCS generated code.</summary>
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Both variables are set before EnsureIsLoaded, so the native loader can see them. The
            // process id is written with invariant culture so its digits are plain.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
