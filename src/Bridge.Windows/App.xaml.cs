using Bridge.Core;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

namespace Bridge.Windows;

public partial class App : Application
{
	private SingleInstance? single;
	private BridgeModel? model;
	private MainWindow? window;
	private TrayIcon? tray;
	private DateTime errorSaidAt = DateTime.MinValue;

	/// <summary>
	/// async void: an exception after the first await is raised on the dispatcher, where OnError
	/// takes it.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		DispatcherUnhandledException += OnError;
		var link = e.Args.FirstOrDefault(a => a.StartsWith(
			LinkScheme.Scheme + ":", StringComparison.OrdinalIgnoreCase));

		// Work out whether another copy is already running before doing anything
		// else, including registering the link-type below.
		single = new SingleInstance();
		if (!single.First)
		{
			// The running copy gets the link, or "show", which only brings its window up; see the
			// listener below.
			SingleInstance.Hand(link ?? "show");
			Shutdown();
			return;
		}

		// Registering the playlisttools-bridge: link-type is best effort. A
		// denied write must not stop the bridge running.
		try { LinkScheme.Register(); }
		catch (Exception error) when (error is UnauthorizedAccessException or
			System.Security.SecurityException) { }

		model = new BridgeModel(Dispatcher);
		window = new MainWindow(model);
		tray = Tray();
		single.Listen(message => Dispatcher.BeginInvoke(async () =>
		{
			ShowWindow();
			if (message != "show") await model.OpenLinkAsync(message, window);
		}));
		await model.StartAsync();
		// The window stays hidden when started with --background or with Windows; the tray is
		// there either way.
		if (!e.Args.Contains("--background") && !Package.StartedWithWindows())
			ShowWindow();
		if (link is not null) await model.OpenLinkAsync(link, window);
	}

	// We tell them at most once a minute, not every time the same thing goes
	// wrong, and keep going so one hiccup doesn't close the app while they're
	// playing songs.
	private void OnError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
	{
		// Marking it handled is what keeps WPF from closing the app.
		e.Handled = true;
		// errorSaidAt starts at MinValue, so the first error is always shown.
		if (DateTime.UtcNow - errorSaidAt < TimeSpan.FromMinutes(1)) return;
		errorSaidAt = DateTime.UtcNow;
		var (title, text) = WindowWords.WentWrong(e.Exception);
		MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
	}
}
