using System.Text.Json;

namespace Bridge.Core;

// VirtualDJ's Network Control plugin, on this computer.
public sealed class VdjClient(int port, string password, ITransport transport)
{
	// Null when VirtualDJ doesn't answer or refuses; an "error:" reply means nothing, so it reads as empty.
	public async Task<string?> QueryAsync(string script, CancellationToken stop)
	{
		var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/query?script={Uri.EscapeDataString(script)}");
		request.Headers.Authorization = new("Bearer", password);
		var reply = (await Api.GetAsync(transport, request, stop))?.Trim();
		return reply is not null && reply.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ? "" : reply;
	}
}

public sealed class VdjReader(VdjClient client, IReadOnlyList<int> decks) : IDeckReading
{
	public async Task<DeckReading> ReadAsync(CancellationToken stop)
	{
		var read = new List<DeckState>();
		foreach (var deck in decks)
		{
			var title = await client.QueryAsync($"deck {deck} get_title", stop);
			var artist = await client.QueryAsync($"deck {deck} get_artist", stop);
			// Audible: playing, and heard through the mixer.
			var audible = await client.QueryAsync($"deck {deck} is_audible", stop);
			if (title is null || artist is null || audible is null) return new(SourceState.missing, []);
			if (title.Length > 0 || artist.Length > 0)
				read.Add(new DeckState(deck, title, artist, audible.ToLowerInvariant() is "true" or "yes"));
		}
		return new(SourceState.reading, read);
	}
}

// What's Now Playing's web server, on this computer.
public sealed class WhatsNowPlayingServer(ITransport transport)
{
	private sealed record Track(string? Title, string? Artist);

	// Null when it doesn't answer; none when nothing is playing. What it reports is playing, so on air.
	public async Task<IReadOnlyList<DeckState>?> LastAsync(CancellationToken stop)
	{
		var body = await Api.GetAsync(transport, new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8899/v1/last"), stop);
		if (body is null) return null;
		try { return JsonSerializer.Deserialize<Track>(body, JsonSerializerOptions.Web) is { Title.Length: > 0 } t ? [new DeckState(1, t.Title, t.Artist ?? "", true)] : []; }
		catch (JsonException) { return null; }
	}
}

public sealed class WhatsNowPlayingReader(WhatsNowPlayingServer server) : IDeckReading
{
	public async Task<DeckReading> ReadAsync(CancellationToken stop) =>
		await server.LastAsync(stop) is { } decks ? new(SourceState.reading, decks) : new(SourceState.missing, []);
}

public sealed record MediaSession(string App, string Title, string Artist, bool Playing, double? Seconds);

public interface IMediaSessions
{
	Task<IReadOnlyList<MediaSession>> CurrentAsync(Func<string, bool> wanted);
}

public sealed class SpotifyAppReader(IMediaSessions sessions, Func<bool> running) : IDeckReading
{
	// The desktop app, or the Store one whose app id ends in !Spotify.
	private static bool IsSpotify(string app) =>
		app.Equals("Spotify.exe", StringComparison.OrdinalIgnoreCase) || app.EndsWith("!Spotify", StringComparison.OrdinalIgnoreCase);

	public async Task<DeckReading> ReadAsync(CancellationToken stop)
	{
		if (!running()) return new(SourceState.missing, []);
		var session = (await sessions.CurrentAsync(IsSpotify)).FirstOrDefault(s => s.Title.Length > 0);
		return new(SourceState.reading, session is null ? [] : [new DeckState(1, session.Title, session.Artist, session.Playing)]);
	}
}
