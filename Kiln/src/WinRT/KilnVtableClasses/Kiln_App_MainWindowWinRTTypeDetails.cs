/*
 * Reports one exposed interface for the main window, IComponentConnector, as its IID and vtable
 * pair. A new array is built on each call.
 */
namespace WinRT.KilnVtableClasses
{
    using global::System;
    using global::WinRT;
    using global::System.Runtime.InteropServices;
    internal sealed class Kiln_App_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new[]{
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr }};
        }
    }
}
