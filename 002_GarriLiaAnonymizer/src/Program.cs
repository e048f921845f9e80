using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace GarriLia.Anonymizer;

/// <summary>Starts the app once: a second start hands its activation to the first and ends.</summary>
public static class Program
{
    [STAThread]
    static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var instance = AppInstance.FindOrRegisterForKey("GarriLia.Anonymizer");
        if (!instance.IsCurrent)
        {
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => instance.RedirectActivationToAsync(args).AsTask()).Wait();
            return;
        }

        instance.Activated += (_, e) => App.OnRedirected(e);
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    /// <summary>A Windows command line's arguments: spaces separate, double quotes group.</summary>
    public static string[] SplitCommandLine(string commandLine) =>
        Regex.Matches(commandLine, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToArray();
}
