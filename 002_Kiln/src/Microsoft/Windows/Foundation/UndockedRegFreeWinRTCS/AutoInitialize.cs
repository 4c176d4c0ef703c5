namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System.Runtime.CompilerServices;

    /// <summary>Static initializer for UndockedRegFreeWinRTCS generated code.</summary>
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Both variables must be set before the runtime is loaded, since they tell it where to
            // find its files and which process set them.
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", System.AppContext.BaseDirectory);
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", System.Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Loads the Windows App Runtime for this process.
            global::Microsoft.Windows.ApplicationModel.DynamicDependency.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
