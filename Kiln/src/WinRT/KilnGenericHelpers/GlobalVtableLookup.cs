/*
 * Registers two lookups with the WinRT ComWrappers support at module load. For a given managed
 * type, they supply the COM interface entries and runtime class name used when exposing it. Types
 * are matched by their full name. List types map to IList and IEnumerable, shown as
 * IBindableVector. InstanceChannel, FileStream and Task map to IDisposable, shown as IClosable.
 * Any other type gets null from both. The two switches list the same names and must be changed
 * together.
 */
using System.Runtime.InteropServices;
namespace WinRT.KilnGenericHelpers;

internal static class GlobalVtableLookup
{
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeGlobalVtableLookup()
    {
        global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
        global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
    }

    private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
    {
        // Matching on ToString means the full type name must match exactly.
        switch (type.ToString())
        {
            case "System.Collections.Specialized.ReadOnlyList":
            case "System.Collections.Specialized.SingleItemReadOnlyList":
                return new[]{
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.Collections.IListMethods.IID, Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.Collections.IEnumerableMethods.IID, Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }};
            case "Kiln.Core.InstanceChannel":
            case "System.IO.FileStream":
            case "System.Threading.Tasks.Task":
                return new[]{
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.IDisposableMethods.IID, Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }};
        }
        return null;
    }

    private static string LookupRuntimeClassName(global::System.Type type)
    {
        switch (type.ToString())
        {
            case "System.Collections.Specialized.ReadOnlyList":
            case "System.Collections.Specialized.SingleItemReadOnlyList":
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            case "Kiln.Core.InstanceChannel":
            case "System.IO.FileStream":
            case "System.Threading.Tasks.Task":
                return "Windows.Foundation.IClosable";
        }
        return null;
    }
}
