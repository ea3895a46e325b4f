/*
 * Starts the client: a second launch only signals the running one, whose window then comes
 * forward, and exits; the first creates the main window and hands it the single-instance object.
 */
using System;
using System.Windows;

namespace SeldeLin.Client;

public partial class App : Application
{
    /// <summary>
    /// Per user, since named pipes are shared by every session on a Windows machine.
    /// </summary>
    private static readonly string InstanceName = "SeldeLin.Client." + Environment.UserName;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SingleInstance? singleInstance = SingleInstance.TryAcquire(InstanceName);
        if (singleInstance is null)
        {
            SingleInstance.SignalRunning(InstanceName);
            Shutdown();
            return;
        }
        var window = new MainWindow();
        window.SetSingleInstance(singleInstance);
        // OnLoaded hides the window again for --background.
        window.Show();
    }
}
