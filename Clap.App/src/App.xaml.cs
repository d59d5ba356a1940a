/*
 * Holds the single application instance and keeps the dispatcher running until it is shut down
 * explicitly. It logs unhandled UI exceptions and marks them handled, and at launch creates and
 * starts the AppController on the UI thread's dispatcher.
 */
using Clap.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Clap.App;

public partial class App : Application
{
    public static App? Instance { get; private set; }
    public AppController? Controller { get; private set; }

    public App()
    {
        Instance = this;
        InitializeComponent();
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        UnhandledException += (_, e) => { Log.Error("app", "unhandled UI exception", e.Exception); e.Handled = true; };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Controller = new AppController(DispatcherQueue.GetForCurrentThread());
        Controller.Start(Program.LaunchArguments);
    }
}
