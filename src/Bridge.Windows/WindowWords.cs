/*
 * Supplies the user-facing text: source picker labels, per-source setup notes, dialog title and
 * text pairs, play-status badges and setup steps. Several strings read BridgeSettings (Key,
 * PairedAs, Source, VdjPassword, IsComplete), so the wording changes before and after pairing.
 */
using Bridge.Core;

namespace Bridge.Windows;

public static class WindowWords
{
	public static string SetupIntro =>
		"Sends the songs you play to your live gig in Playlist Tools, so dancers see them on their phones.";

	public static IReadOnlyList<(string Label, Source Source)> SourceChoices { get; } =
	[
		("VirtualDJ", Source.Vdj), ("Mixxx", Source.Mixxx), ("djay", Source.Djay),
		("Denon (StageLinQ)", Source.Denon), ("Spotify", Source.Spotify), ("What’s Now Playing", Source.WhatsNowPlaying),
	];

	/// <summary>
	/// Any source not listed, including WhatsNowPlaying, gets the last note.
	/// </summary>
	public static string SourceNote(Source source) => source switch
	{
		Source.Vdj => "In VirtualDJ, turn on the Network Control plugin and give it a password; enter the same port and password here.",
		Source.Mixxx => "Reads Mixxx’s history: a song counts once Mixxx logs it as playing.",
		Source.Djay => "Reads djay’s history on this computer.",
		Source.Denon => "Finds Denon players on this network over StageLinQ. Turn on StageLinQ on the player.",
		Source.Spotify => "Reads what the Spotify app on this computer is playing.",
		_ => "Reads What’s Now Playing’s web server on port 8899.",
	};

	/// <summary>
	/// With an empty Summary the text reads "your Playlist Tools account"; if the settings are
	/// incomplete a next step is added, and it names VirtualDJ's password only when Source is Vdj.
	/// </summary>
	public static (string Title, string Text) Paired(Paired paired, BridgeSettings settings) =>
		("Paired", $"This computer sends songs to {(paired.Summary.Length > 0 ? paired.Summary : "your Playlist Tools account")}."
			+ (settings.IsComplete ? "" : $" Next, choose your DJ software{(settings.Source == Source.Vdj ? " and enter VirtualDJ’s password" : "")}."));

	public static (string Title, string Text) WentWrong(Exception error) =>
		("Something went wrong", $"Playlist Tools Bridge keeps running, but this didn’t work: {error.Message}");

	public static (string Title, string Text) SettingsNotKept =>
		("Settings not saved", "The settings hold until you quit, but couldn’t be saved for next time.");

	public static (string Title, string Text) NotKept =>
		("Key or password not kept", "Windows’ credential store refused the key or the VirtualDJ password. They hold until you quit.");

	/// <summary>
	/// The code is shown split after four characters, so "ABCD1234" reads "ABCD 1234", and a code
	/// shorter than four characters makes the range throw. A non-empty Key means a pairing already
	/// exists, and the text warns that it is replaced.
	/// </summary>
	public static (string Title, string Text) AskToPair(string code, BridgeSettings settings) =>
		("Pair with Playlist Tools?", $"Pair this computer with code {code[..4]} {code[4..]}?"
			+ (settings.Key.Length > 0 ? $" It replaces the pairing with {(settings.PairedAs.Length > 0 ? settings.PairedAs : "the current account")}." : ""));

	public static (string Title, string Text) NotPaired(Exception error) => ("Not paired", Pairing.Message(error));

	/// <summary>
	/// Statuses other than Shown, Refused and Hidden show as Waiting.
	/// </summary>
	public static (string Label, Tone Tone) Badge(PlayStatus status) => status switch
	{
		PlayStatus.Shown => ("Shown", Tone.Good),
		PlayStatus.Refused => ("Not shown", Tone.Caution),
		PlayStatus.Hidden => ("Hidden", Tone.Neutral),
		_ => ("Waiting", Tone.Neutral),
	};

	/// <summary>
	/// The first step is done once a Key exists. The second is never marked done, and for VirtualDJ
	/// without a password its hint asks for the password instead of the source note.
	/// </summary>
	public static IReadOnlyList<(string Title, string Hint, bool Done)> SetupSteps(BridgeSettings settings) =>
	[
		settings.Key.Length > 0
			? ($"Paired{(settings.PairedAs.Length > 0 ? $" with {settings.PairedAs}" : "")}", "", true)
			: ("Pair with Playlist Tools", $"{SetupIntro} Enter the code Playlist Tools shows you.", false),
		("Choose your DJ software", settings.Source == Source.Vdj && settings.VdjPassword.Length == 0
			? "VirtualDJ needs its Network Control password." : SourceNote(settings.Source), false),
	];

	public static (string Question, string Detail) AskToEnd =>
		("End the gig?", "Dancers stop seeing new songs. The next song you share starts a new gig.");
}
