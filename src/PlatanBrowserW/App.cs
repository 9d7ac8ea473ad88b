/*
 * Starts the app: on launch it makes the process system DPI aware, then creates and shows the main
 * window, which stays referenced in a field.
 */
using Microsoft.UI.Xaml;
using Windows.Win32;

namespace PlatanBrowserW;
public partial class App : Application
{
    MainWindow m_window;

    public App()
    {
        this.InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        unsafe
        {
            PInvoke.SetProcessDpiAwarenessContext(Windows.Win32.UI.HiDpi.DPI_AWARENESS_CONTEXT.DPI_AWARENESS_CONTEXT_SYSTEM_AWARE);
        }
        m_window = new MainWindow();
        m_window.Activate();
    }
}
