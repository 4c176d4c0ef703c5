/*
 * Reports one exposed interface, IXamlMember, as its IID and vtable pair. A new one-element array
 * is built on each call to GetExposedInterfaces.
 */
namespace WinRT.KilnVtableClasses
{
    using global::System;
    using global::WinRT;
    using global::System.Runtime.InteropServices;
    internal sealed class Kiln_App_Kiln_App_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new[]{
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr }};
        }
    }
}
