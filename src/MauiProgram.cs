/*
 * Builds the MAUI host, setting App as the application and registering the connection service and
 * pages for constructor injection.
 */
using Microsoft.Maui.Hosting;
using RalmeLia.Mobile.Services;
using RalmeLia.Mobile.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace RalmeLia.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>();
        // As singletons, one ConnectionService and one ConnectPage are shared for the app's
        // lifetime, and App receives that page.
        builder.Services.AddSingleton<ConnectionService>();
        builder.Services.AddSingleton<ConnectPage>();
        // Transient, so each resolution creates a new page.
        builder.Services.AddTransient<WallPreviewPage>();

        return builder.Build();
    }
}
