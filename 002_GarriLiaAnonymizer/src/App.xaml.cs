/*
 * Starts the app and routes command-line paths into the shared model. In snapshot mode,
 * first-chance exceptions and XAML resource and binding failures go to a temp trace log. Unhandled
 * exceptions go to crash.log beside the settings file. Launch creates the main window, then runs a
 * snapshot or opens the given paths.
 */
using Microsoft.UI.Xaml;

namespace GarriLia.Anonymizer;

public partial class App : Application
{
	static AnonymizerModel _model;
	public static MainWindow Main { get; private set; }
	/// <summary>
	/// Created lazily on first access.
	/// </summary>
	public static AnonymizerModel Model => _model ??= new AnonymizerModel();

	public App()
	{
		if (Environment.GetCommandLineArgs().Contains("--snapshot"))
		{
			var log = Path.Combine(Path.GetTempPath(), "anonymizer-trace.log");

			AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
			{
				// Write failures are swallowed so logging cannot throw from the handler.
				try { File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss.fff} {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}\n\n"); }
				catch { }
			};

			DebugSettings.XamlResourceReferenceFailed += (_, e) => { try { File.AppendAllText(log, "XAML resource: " + e.Message + "\n"); } catch { } };
			DebugSettings.BindingFailed += (_, e) => { try { File.AppendAllText(log, "Binding: " + e.Message + "\n"); } catch { } };
		}

		InitializeComponent();

		UnhandledException += (_, e) =>
		{
			try
			{
				var dir = Path.GetDirectoryName(Core.Options.SettingsPath);
				Directory.CreateDirectory(dir);
				File.AppendAllText(Path.Combine(dir, "crash.log"), $"{DateTime.Now:O} {e.Message}\n{e.Exception}\n\n");
			}
			catch
			{
			}
		};
	}

	protected override void OnLaunched(LaunchActivatedEventArgs args)
	{
		// Skip(1) drops the executable path that GetCommandLineArgs returns first.
		var files = Environment.GetCommandLineArgs().Skip(1).ToArray();

		Main = new MainWindow();
		Main.Activate();

		if (Snapshot.Requested(files))
		{
			Snapshot.Run(Main, files);
			return;
		}

		OpenFiles(files);
	}

	public static void OnRedirected(Microsoft.Windows.AppLifecycle.AppActivationArguments e)
	{
		if (e.Kind is not Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Launch
			|| e.Data is not Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs a)
			return;

		var files = Program.SplitCommandLine(a.Arguments);

		// If Main is still null, the redirected paths are dropped; otherwise they open on the
		// window's dispatcher.
		Main?.DispatcherQueue.TryEnqueue(() =>
		{
			OpenFiles(files);
			Main.BringToFront();
		});
	}

	static void OpenFiles(IEnumerable<string> args)
	{
		// Keeps only existing files or folders, skipping ".exe" entries such as an executable
		// path.
		var files = args
			.Where(a => !a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
				&& (File.Exists(a) || Directory.Exists(a)))
			.ToList();

		if (files.Count > 0)
			Model.Add(files);
	}
}
