/*
 * Lists the interfaces the app object exposes to WinRT: application overrides and the XAML
 * metadata provider. Each call builds a new array holding the IID and vtable pointer for each
 * interface.
 */
namespace WinRT.KilnVtableClasses
{
    using global::System;
    using global::WinRT;
    using global::System.Runtime.InteropServices;
    internal sealed class Kiln_App_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new[]{
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr }};
        }
    }
}
