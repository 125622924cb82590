using Microsoft.UI.Xaml;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using WinRT;
using WinRT.SyncMirrorVtableClasses;

namespace SyncMirror.UI
{
    [WinRTExposedType(typeof(SyncMirror_UI_AppWinRTTypeDetails))]
    public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private Window? _window;
        private Mutex? _singleInstanceMutex;
        private Microsoft.Win32.PowerModeChangedEventHandler? _powerModeHandler;
        private const string SingleInstanceMutexName = @"Global\SyncMirror_SingleInstance_Mutex";
        private const int SW_RESTORE = 9;

        /// <summary>
        /// 初始化应用单例。
        /// </summary>
        public App()
        {
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isNew);

            if (!isNew)
            {
                BringExistingInstanceToForeground();
                Environment.Exit(0);
                return;
            }

            InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            _window = new MainWindow();
            _window.Closed += OnMainWindowClosed;
            _window.Activate();

            // 监听系统电源模式变化。
            _powerModeHandler = OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += _powerModeHandler;
        }

        /// <summary>
        /// 主窗口关闭时复位电源监听与单实例互斥体。
        /// </summary>
        private void OnMainWindowClosed(object sender, WindowEventArgs args)
        {
            if (_powerModeHandler is not null)
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= _powerModeHandler;
                _powerModeHandler = null;
            }
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }

        /// <summary>
        /// 处理系统电源模式变化。
        /// </summary>
        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (_window is not MainWindow mainWindow)
            {
                return;
            }
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                _ = mainWindow.ViewModel.OnSystemSuspendAsync();
                return;
            }
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                _ = mainWindow.ViewModel.OnSystemResumeAsync();
            }
        }

        /// <summary>
        /// 发现已有实例时将其窗口带到前台。
        /// </summary>
        private static void BringExistingInstanceToForeground()
        {
            nint hWnd = FindWindow("Sync Mirror", "Sync Mirror");
            if (nint.Zero == hWnd)
            {
                hWnd = FindWindow(null, "Sync Mirror");
            }
            if (IntPtr.Zero != hWnd)
            {
                ShowWindow(hWnd, SW_RESTORE);
                SetForegroundWindow(hWnd);
            }
        }

        [LibraryImport("user32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
        private static partial nint FindWindow(string? lpClassName, string? lpWindowName);

        [LibraryImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static partial bool ShowWindow(nint hWnd, int nCmdShow);

        [LibraryImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static partial bool SetForegroundWindow(nint hWnd);

        #region Generated App XAML

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Not static for consistency with generated code.")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            System.Uri resourceLocator = new System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// Provides a way to get an XamlTypeInfo corresponding to a specific type.
        /// </summary>
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private SyncMirror.UI.SyncMirror_UI_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                global::SyncMirror.UI.SyncMirror_UI_XamlTypeInfo.XamlMetaDataProvider provider;
                if (__appProvider == null)
                {
                    __appProvider = new global::SyncMirror.UI.SyncMirror_UI_XamlTypeInfo.XamlMetaDataProvider();
                }
                provider = __appProvider;
                return provider;
            }
        }
        /// <summary>
        /// GetXamlType(Type)
        /// </summary>
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        /// <summary>
        /// GetXamlType(String)
        /// </summary>
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }

        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private bool _contentLoaded;

        #endregion
        [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
        private SyncMirror.UI.SyncMirror_UI_XamlTypeInfo.XamlMetaDataProvider __appProvider;
    }
}
