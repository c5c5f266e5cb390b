/*
 * Starts the viewer. It runs an integrity check, keeps one instance per user session through a
 * named mutex, shows the login dialog, and only after a successful login creates the main window
 * with the shared API client. Unhandled UI exceptions close any open book and end the app, and
 * OnExit disposes the client and the mutex.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using ObbeNex.Windows;

namespace ObbeNex.Viewer;

public partial class App : Application
{
    private System.Threading.Mutex? _mutex;
    private Api.ViewerApiClient? _api;

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            Security.AppIntegrityVerifier.Verify();
        }
        catch
        {
            MessageBox.Show("Application files are corrupted or have been modified.\nPlease reinstall the application.",
                "Security Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Exit code -1 marks a failed integrity check. The return skips base startup, so no
            // mutex, client or window is ever created.
            Shutdown(-1);
            return;
        }

        base.OnStartup(e);

        // A name under Local\ is scoped to the current user session. created is false when another
        // process in that session already holds the mutex.
        _mutex = new System.Threading.Mutex(true, "Local\\JalmevanProtectedBooks.Viewer.v2", out var created);

        if (!created)
        {
            MessageBox.Show("برنامج العرض مفتوح بالفعل.", "ادرس — الكتب المحمية");
            Shutdown();
            return;
        }
        // Set before the login dialog opens because WPF treats the first window created as the
        // main window. Under the default mode, closing the login dialog would end the app before
        // MainWindow exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _api = new Api.ViewerApiClient();
        DispatcherUnhandledException += (_, args) =>
        {
            if (MainWindow is MainWindow w)
                w.CloseBook();

            MessageBox.Show("تعذّر متابعة العرض. أغلق التطبيق وأعد فتحه.", "ادرس — الكتب المحمية");
            // Marking the exception handled stops WPF's default crash. Shutdown(1) then exits with
            // a nonzero code, after the book session has been closed above.
            args.Handled = true;
            Shutdown(1);
        };
        var login = new LoginWindow(_api);

        if (login.ShowDialog() != true || login.LoginData is null)
        {
            Shutdown();
            return;
        }
        // Only a single command-line argument is taken as a path. Any other count passes null.
        var initialPath = e.Args.Length == 1 ? e.Args[0] : null;
        MainWindow = new MainWindow(_api, login.LoginData, initialPath);
        // From here on, closing the reader window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _api?.Dispose();
        _api = null;
        _mutex?.Dispose();
        _mutex = null;
        base.OnExit(e);
    }
}
