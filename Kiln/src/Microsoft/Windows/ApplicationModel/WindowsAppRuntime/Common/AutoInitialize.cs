/*
 * A module initializer makes sure the Windows App Runtime is ready by calling AccessWindowsAppSDK
 * when this module loads.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using global::System.Runtime.CompilerServices;

    /// <summary>Static initializer for WindowsAppSDK generated code.</summary>
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // Module initializers run before other code in the module, so the runtime is prepared
            // before any WinRT type is touched.
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
