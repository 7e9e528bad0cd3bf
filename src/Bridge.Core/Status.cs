namespace Bridge.Core;

public sealed record PlayEvent(string Id, int Deck, string Title, string Artist, DateTimeOffset PlayedAt);

public enum PlayStatus { Waiting, Shown, Refused, Hidden }

public sealed record SentPlay(PlayEvent Event, PlayStatus Status, string? Refusal);

public sealed record DeckState(int Deck, string Title, string Artist, bool OnAir)
{
	public string Details => Artist;
}

public sealed record Gig(Uri Url, Uri Screen);

// Lower case, as the window spells them.
public enum SourceState { idle, reading, missing }

public enum Tone { Neutral, Good, Caution }

public sealed record BridgeStatus
{
	public bool Sharing { get; init; }
	public SourceState Source { get; init; }
	public string? Program { get; init; }
	public bool IsLive { get; init; }
	public string GigTitle { get; init; } = "";
	public string GigLine { get; init; } = "";
	public Gig? Gig { get; init; }
	public IReadOnlyList<DeckState> Decks { get; init; } = [];
	// Newest first.
	public IReadOnlyList<SentPlay> Recent { get; init; } = [];

	// Records compare lists by reference; a status read anew has new lists every time.
	public bool SameAs(BridgeStatus other) =>
		this with { Decks = other.Decks, Recent = other.Recent } == other
		&& Decks.SequenceEqual(other.Decks) && Recent.SequenceEqual(other.Recent);
}

public interface IDeckReading
{
	Task<DeckReading> ReadAsync(CancellationToken stop);
}

public sealed record DeckReading(SourceState State, IReadOnlyList<DeckState> Decks, string? Program = null);

// A value that is read again only once it is older than keep.
public sealed class Remembered<T>(Func<T> read, TimeSpan keep)
{
	private T value = default!;
	private long readAt;
	private bool known;

	public T Value
	{
		get
		{
			if (known && TimeSpan.FromMilliseconds(Environment.TickCount64 - readAt) < keep) return value;
			(value, readAt, known) = (read(), Environment.TickCount64, true);
			return value;
		}
	}
}
