/*
 * Each method maps a source, its reading state and a few flags to text or a tone, with no state of
 * its own. Sources without numbered decks get track wording, such as Paused and playing, in place
 * of deck wording.
 */
namespace Bridge.Core;

// What the windows say about a source, so that they decide nothing themselves.
public static class Sources
{
	/// <summary>
	/// Source.Vdj and any value not listed fall to the default arm.
	/// </summary>
	public static string Name(Source source) => source switch
	{
		Source.Mixxx => "Mixxx",
		Source.WhatsNowPlaying => "What’s Now Playing",
		Source.Djay => "djay",
		Source.Denon => "the Denon players",
		Source.Spotify => "Spotify",
		_ => "VirtualDJ",
	};

	/// <summary>
	/// Any state other than reading and missing is neutral.
	/// </summary>
	public static Tone Tone(SourceState state) => state switch
	{
		SourceState.reading => Core.Tone.Good,
		SourceState.missing => Core.Tone.Caution,
		_ => Core.Tone.Neutral,
	};

	/// <summary>
	/// An incomplete setup takes precedence over any state.
	/// </summary>
	public static string ShortStatus(Source source, SourceState state, bool complete) =>
		!complete ? "Waits until the bridge is set up"
		: state switch
		{
			SourceState.reading => $"Reading {Name(source)}",
			SourceState.missing => $"Can’t read {Name(source)}",
			_ => "Starting…",
		};

	/// <summary>
	/// The program name from the reading is used when one is given, such as a player's device name;
	/// otherwise the source name is used.
	/// </summary>
	public static string StatusLine(Source source, SourceState state, bool paired, string? program) =>
		!paired ? $"Reads {Name(source)} once the bridge is paired."
		: state switch
		{
			SourceState.reading => $"Reading {program ?? Name(source)}.",
			SourceState.missing => Missing(source),
			_ => $"Looking for {Name(source)}…",
		};

	private static string Missing(Source source) => source switch
	{
		Source.Vdj => "VirtualDJ isn’t answering. Is it running, with Network Control on and the same port and password?",
		Source.WhatsNowPlaying => "What’s Now Playing isn’t answering. Is it running, with its web server on port 8899?",
		Source.Denon => "No Denon player found on this network.",
		_ => $"{Name(source)} isn’t running, or its history can’t be read.",
	};

	public static string DecksHeading(Source source) => NumbersDecks(source) ? "Decks" : "Now playing";

	// Spotify and What's Now Playing have one track, not decks.
	public static bool NumbersDecks(Source source) => source is not (Source.Spotify or Source.WhatsNowPlaying);

	public static string OffAir(Source source) => NumbersDecks(source) ? "Not heard" : "Paused";

	public static string NoDecks(Source source, bool idle) =>
		idle ? $"Looking for {Name(source)}…" : $"Nothing loaded in {Name(source)}.";

	/// <summary>
	/// Example: Source.Spotify with 30 gives "A song is shared once it has been playing for 30
	/// seconds."
	/// </summary>
	public static string ShareNote(Source source, int countAfter) =>
		$"A song is shared once it has been {(NumbersDecks(source) ? "on air" : "playing")} for {countAfter} seconds.";
}
