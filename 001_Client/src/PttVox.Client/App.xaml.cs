/*
 * Creates the app's single window, hosting MainViewPage inside a NavigationPage with the
 * SessionController taken from dependency injection and the theme forced to dark. Window lifecycle
 * events are forwarded to the session, so it learns about focus, foreground and closing.
 */
namespace PttVox.Client;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

public partial class App : Application
{
    private readonly SessionController _session;
    public App(IServiceProvider services)
    {
        InitializeComponent();
        UserAppTheme = AppTheme.Dark;
        _session = services.GetRequiredService<SessionController>();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new NavigationPage(new MainViewPage(_session)))
        {
            Title = "PttVox"
        };
        // ReleaseTalk runs both when the window loses activation and when it is being destroyed,
        // so leaving the window ends talking.
        window.Deactivated += (_, _) => _session.ReleaseTalk();
        window.Destroying += (_, _) => _session.ReleaseTalk();
        window.Width = 920;
        window.Height = 690;
        window.MinimumWidth = 350;
        window.MinimumHeight = 420;
        window.TitleBar = new TitleBar
        {
            Title = "PttVox",
            BackgroundColor = PttVoxTheme.Canvas,
            ForegroundColor = PttVoxTheme.Muted
        };
        // Activated and Resumed report foreground as true, and Stopped reports false.
        window.Activated += (_, _) => _session.SetForeground(true);
        window.Stopped += (_, _) => _session.SetForeground(false);
        window.Resumed += (_, _) => _session.SetForeground(true);
        return window;
    }
}
