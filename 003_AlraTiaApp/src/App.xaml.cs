using System.Windows;
using AlraTia.App.Services;

namespace AlraTia.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog.StartSession();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}
