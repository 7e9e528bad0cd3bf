using Bridge.Core;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;

namespace Bridge.Windows;

/// <summary>
/// Holds the settings and latest status for the windows, and runs the loop built from the settings.
/// </summary>
internal sealed class BridgeModel : INotifyPropertyChanged
{
	private readonly BridgeLoop loop;
	private readonly Dispatcher dispatcher;
	private readonly CredentialStore credentials = new();
	private readonly HttpClientTransport transport = new(16 * 1024 * 1024);
	private readonly WindowsMediaSessions mediaSessions = new();
	/// <summary>
	/// Each warning is said once until a save works again.
	/// </summary>
	private bool notKeptSaid;
	private bool settingsNotKeptSaid;

	/// <summary>
	/// The version can be missing; BridgeAgent.UserAgent gets null then.
	/// </summary>
	private static readonly string Agent = BridgeAgent.UserAgent(typeof(BridgeModel).Assembly
		.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

	public event PropertyChangedEventHandler? PropertyChanged;

	public BridgeSettings Settings { get; private set; }
	public BridgeStatus Status { get; private set; } = new();
	private readonly PairingQuestion pairingQuestion = new();

	public BridgeModel(Dispatcher dispatcher)
	{
		this.dispatcher = dispatcher;
		Settings = SettingsFile.Load(Places.Settings, credentials);
		// The first status shows sharing as set, before the loop has said anything.
		Status = Status with { Sharing = Settings.Sharing };
		// The loop's errors are rethrown on the dispatcher with their own stack, so they reach
		// App.OnError.
		loop = new BridgeLoop(Build, Task.Delay, Show, () => DateTimeOffset.Now,
			error => dispatcher.BeginInvoke(
				() => ExceptionDispatchInfo.Capture(error).Throw()));
	}

	// Nothing to play from: it can't be paired, and it never counts a song.
	// Everything that would use the loop checks for that before doing anything.
	public BridgeModel(Dispatcher dispatcher, BridgeSettings settings,
		BridgeStatus status)
	{
		this.dispatcher = dispatcher;
		Settings = settings;
		Status = status;
	}

	public async Task StartAsync()
	{
		// Previewing: nothing is started and Windows start-up is left as it is.
		if (loop is null) return;
		await SetStartWithWindows(Settings.StartWithWindows);
		await loop.StartAsync(Settings);
	}

	private static async Task SetStartWithWindows(bool on)
	{
		try { await StartWithWindows.SetAsync(on); }
		catch (Exception error) when (error is UnauthorizedAccessException or
			System.Security.SecurityException or System.Runtime.InteropServices.COMException)
		{
			// Being refused is no reason for the bridge not to start tonight.
		}
	}

	/// <summary>
	/// Called by the loop with its settings and a token for stopping.
	/// </summary>
	private BridgeEngine Build(BridgeSettings settings, CancellationToken stop)
	{
		// Built from the settings given.
		IDeckReading reader = settings.Source switch
		{
			Source.Mixxx => new MixxxReader(new MixxxDatabase(), Programs.Check("mixxx")),
			Source.WhatsNowPlaying => new WhatsNowPlayingReader(new WhatsNowPlayingServer(transport)),
			Source.Djay => new DjayReader(new DjayDatabase(), Programs.Check("djayApp")),
			Source.Denon => new DenonReader(new StageLinQLink()),
			Source.Spotify => new SpotifyAppReader(mediaSessions, Programs.Check("Spotify")),
			_ => new VdjReader(
				new VdjClient(settings.VdjPort, settings.VdjPassword, transport),
				Enumerable.Range(1, Math.Max(1, settings.Decks)).ToList())
		};
		var server = new ServerClient(new Uri(settings.Server), settings.Key,
			settings.Source, transport, Agent, stop);
		return new BridgeEngine(reader, server, new PlayQueue(Places.Queue),
			new PlayDetector(TimeSpan.FromSeconds(settings.CountAfter)),
			settings.Sharing);
	}

	/// <summary>
	/// Status is only replaced on the dispatcher's thread, where Render reads it.
	/// </summary>
	private void Show(BridgeStatus status) => dispatcher.BeginInvoke(() =>
	{
		// A status can repeat many times a second, and nothing here changes
		// unless one of the fields does.
		if (status.SameAs(Status)) return;
		Status = status;
		Changed(nameof(Status));
	});

	private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));

	public async Task UpdateAsync(Func<BridgeSettings, BridgeSettings> change)
	{
		// Saying nothing changed writes nothing and wakes no loop.
		var next = SettingsRules.Changed(Settings, change(Settings));
		// Records compare by value, so an edit that changes nothing stops here.
		if (next == Settings) return;
		// Worked out before Settings is replaced, while the old value is still there.
		var startChanged = next.StartWithWindows != Settings.StartWithWindows;
		Settings = next;
		Changed(nameof(Settings));
		// Previewing, a change holds only in memory: it isn't saved and wakes no loop.
		if (loop is null) return;
		Save();
		if (startChanged) await SetStartWithWindows(next.StartWithWindows);
		await loop.StartAsync(Settings);
		// Without complete settings the last gig and decks would stay on screen; this clears them,
		// keeping sharing.
		if (!Settings.IsComplete) Show(new() { Sharing = Settings.Sharing });
	}

	private void Save()
	{
		try
		{
			SettingsFile.Save(Settings, Places.Settings, credentials);
			// A save that worked lets each warning be said again next time.
			notKeptSaid = false;
			settingsNotKeptSaid = false;
		}
		catch (SettingsNotSavedException)
		{
			// The settings still hold for this session; they're re-tried on the
			// next change, which is what says whether it worked.
			if (settingsNotKeptSaid) return;
			settingsNotKeptSaid = true;
			var (title, text) = WindowWords.SettingsNotKept;
			MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		catch (SecretsException)
		{
			// Said once, not on every failed save.
			if (notKeptSaid) return;
			notKeptSaid = true;
			var (title, text) = WindowWords.NotKept;
			MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	public async Task<Paired> PairAsync(string code)
	{
		if (loop is null) throw ServerException.Refused("Not while previewing.");
		// Where the code is for is fixed before asking. A code is good on just
		// the server that issued it, so a server changed meanwhile isn't a
		// success.
		var sentTo = Settings.Server;
		if (!Uri.TryCreate(sentTo, UriKind.Absolute, out var server))
			throw ServerException.Refused("The server’s address isn’t right.");
		var paired = await Pairing.PairAsync(code, server, transport);
		if (!SettingsRules.SameServer(Settings.Server, sentTo))
			throw ServerException.Refused("The server changed while pairing. Pair again with a code from it.");
		await UpdateAsync(s => s with { Key = paired.Key, PairedAs = paired.Summary });
		return paired;
	}

	public async Task OpenLinkAsync(string link, Window? owner)
	{
		var code = Pairing.CodeIn(link);
		// One pairing question at a time; a link that comes while one is open is dropped.
		if (code is null || !pairingQuestion.TryAsk()) return;
		try
		{
			var (title, text) = WindowWords.AskToPair(code, Settings);
			if (Ask(owner, text, title, MessageBoxButton.OKCancel,
				MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
			var (done, message) = WindowWords.Paired(await PairAsync(code), Settings);
			Ask(owner, message, done);
		}
		catch (Exception error)
		{
			var (title, text) = WindowWords.NotPaired(error);
			Ask(owner, text, title, icon: MessageBoxImage.Warning);
		}
		finally { pairingQuestion.Done(); }
	}

	// A question belongs to the window asking it, when that window is onscreen.
	private static MessageBoxResult Ask(Window? owner, string text, string title,
		MessageBoxButton buttons = MessageBoxButton.OK,
		MessageBoxImage icon = MessageBoxImage.Information,
		MessageBoxResult first = MessageBoxResult.OK) =>
		owner is { IsVisible: true }
			? MessageBox.Show(owner, text, title, buttons, icon, first)
			: MessageBox.Show(text, title, buttons, icon, first);

	public void SetSharing(bool on)
	{
		// Same value: nothing is saved and the loop isn't told.
		if (Settings.Sharing == on) return;
		Settings = Settings with { Sharing = on };
		Changed(nameof(Settings));
		if (loop is null) return;
		// The change has to outlast a quit.
		Save();
		loop.SetSharingAsync(on);
	}

	/// <summary>
	/// Previewing, these do nothing.
	/// </summary>
	public Task HideCurrentAsync() => loop?.HideCurrentAsync() ?? Task.CompletedTask;
	public Task UndoLastAsync() => loop?.UndoLastAsync() ?? Task.CompletedTask;
	public Task EndGigAsync() => loop?.EndGigAsync() ?? Task.CompletedTask;

	// Only a safe link is opened: shell-executing whatever a server hands over
	// is how a document gets run.
	public static void Open(Uri? page)
	{
		var url = Pairing.SafeLink(page);
		if (url is not null) Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
	}

	// Not a setting of the bridge; there's just the loop there or not.
	public bool Previewing => loop is null;

	public void OpenDancersPage() => Open(Status.Gig?.Url);
	public void OpenScreen() => Open(Status.Gig?.Screen);
	public void OpenGuide() => Open(ServerPages.Guide(Settings.Server));
	public void OpenPlaylistTools() => Open(ServerPages.Gigs(Settings.Server));

	public async Task StopAsync()
	{
		// The loop goes first, so nothing of it still uses the transport once that's disposed.
		if (loop is not null) await loop.DisposeAsync();
		transport.Dispose();
	}
}
