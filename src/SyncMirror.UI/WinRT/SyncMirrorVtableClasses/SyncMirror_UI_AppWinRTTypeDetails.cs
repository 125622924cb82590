/*
 * Tells the WinRT interop layer which COM interfaces the App object exposes, pairing each
 * interface ID with the vtable that native callers use.
 */
namespace WinRT.SyncMirrorVtableClasses
{
    sealed class SyncMirror_UI_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new()
            {
                // This entry lets native WinUI code call App's overridden members, such as
                // OnLaunched.
                IID = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
            },
            new()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
            },
        ];
    }
}
