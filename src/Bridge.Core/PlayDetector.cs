namespace Bridge.Core;

// A track counts as played once it has been heard for countAfter since it was loaded.
public sealed class PlayDetector(TimeSpan countAfter)
{
	private sealed class Loaded(string title, string artist)
	{
		public string Title => title;
		public string Artist => artist;
		public TimeSpan Heard { get; set; }
		public DateTimeOffset? OnAirSince { get; set; }
		public bool Counted { get; set; }
	}

	private readonly Dictionary<int, Loaded> decks = [];

	public IReadOnlyList<PlayEvent> Update(IReadOnlyList<DeckState> now, DateTimeOffset at)
	{
		var plays = new List<PlayEvent>();
		foreach (var deck in now)
		{
			if (!decks.TryGetValue(deck.Deck, out var loaded) || loaded.Title != deck.Title || loaded.Artist != deck.Artist)
				decks[deck.Deck] = loaded = new Loaded(deck.Title, deck.Artist);
			// Only the time since the last look while it was on air counts.
			if (loaded.OnAirSince is { } since) loaded.Heard += at - since;
			loaded.OnAirSince = deck.OnAir ? at : null;
			if (loaded.Counted || loaded.Heard < countAfter || deck.Title.Length == 0) continue;
			loaded.Counted = true;
			plays.Add(new PlayEvent(Guid.NewGuid().ToString("N"), deck.Deck, deck.Title, deck.Artist, at));
		}
		return plays;
	}
}
