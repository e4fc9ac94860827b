using System.Windows;
using AlraTia.App.Services;
using AlraTia.App.ViewModels;

namespace AlraTia.App;

public partial class App : Application
{
    private OnlineLicenseSession? _session;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog.StartSession();
        DispatcherUnhandledException += (_, args) => AppLog.Write(args.Exception, "처리되지 않은 화면 예외");
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) AppLog.Write(exception, "처리되지 않은 예외");
        };
        TaskScheduler.UnobservedTaskException += (_, args) => AppLog.Write(args.Exception, "관찰되지 않은 작업 예외");
        // Closing the licence window must not end the program before the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The session's timer ticks on the thread that creates it, so it is created here, on the
        // UI thread.
        _session = new OnlineLicenseSession();
        if (new LicenseWindow(_session, startup: true).ShowDialog() != true && !_session.IsAuthorized)
        {
            _session.Dispose();
            _session = null;
            Shutdown();
            return;
        }
        var viewModel = new MainViewModel(_session, new AppSettingsService());
        await viewModel.InitializeAsync();
        var window = new MainWindow(viewModel, _session);
        MainWindow = window;
        window.Show();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _session?.Dispose();
        base.OnExit(e);
    }
}
