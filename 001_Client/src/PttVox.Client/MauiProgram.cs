/*
 * Builds the app host: it sets a fixed culture, registers the root App, and adds the Windows audio
 * device, voice audio and session controller as shared services.
 */
using Microsoft.Extensions.Logging;
using PttVox.Audio;
using PttVox.Client.Platforms.Windows;
using System.Globalization;

namespace PttVox.Client;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Threads that set no culture of their own format numbers and text as en-US, whatever the
        // machine's locale is.
        var culture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<IAudioDevice, WindowsAudioDevice>();
        builder.Services.AddSingleton<VoiceAudio>();
        builder.Services.AddSingleton<SessionController>();

        return builder.Build();
    }
}
