/*
 * Builds the tray icon and its context menu, whose items open the window, open settings with or
 * without the code prompt, or quit. Quit removes the tray, awaits the model's stop, disposes
 * single, then shuts down.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridge.Windows;

public partial class App
{
	// Every item goes through a header and an action together.
	internal static MenuItem Item(string header, Action action)
	{
		var item = new MenuItem { Header = header };
		item.Click += (_, _) => action();
		return item;
	}

	private TrayIcon Tray()
	{
		var menu = new ContextMenu();
		menu.Items.Add(Item("Open", ShowWindow));
		menu.Items.Add(Item("Pair with a Code…", () => window!.ShowSettings(0, askForCode: true)));
		menu.Items.Add(Item("Settings…", () => window!.ShowSettings(0, askForCode: false)));
		menu.Items.Add(new Separator());
		menu.Items.Add(Item("Quit Playlist Tools Bridge", Quit));
		return new TrayIcon("Playlist Tools Bridge", menu, open: ShowWindow);
	}

	public void ShowWindow()
	{
		if (window is null) return;
		window.Show();
		// Show does not undo minimising, so the state is reset to Normal before Activate.
		if (window.WindowState == WindowState.Minimized)
			window.WindowState = WindowState.Normal;
		window.Activate();
	}

	public async void Quit()
	{
		tray?.Dispose();
		if (model is not null) await model.StopAsync();
		single?.Dispose();
		Shutdown();
	}
}
