using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WinRT;
using WinRT.SyncMirrorVtableClasses;

namespace WinRT.SyncMirrorVtableClasses
{
    sealed class SyncMirror_UI_MainWindow_MainWindow_obj14_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new()
            {
                IID = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
            },
            new()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
            },
            new()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
    }
    sealed class SyncMirror_UI_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
        [
            new()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
    }
}
