/*
 * Each deck reader runs against a fake: an HTTP transport that answers script queries, a JSON
 * reply, SQLite files built by Sql in a temporary folder, or a fixed media-session list. A test
 * reads once and checks the DeckState list. It then changes state the fake or reader captured
 * (password, reply, running flag or file path), so a later read must report SourceState.missing or
 * no decks.
 */
using System.Net;
using System.Text;
using Bridge.Core;
using Microsoft.Data.Sqlite;

namespace Bridge.Core.Tests;

public class ReaderTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
	/// deletes it with everything inside.
	/// </summary>
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public async Task VirtualDJ_reports_each_loaded_deck_and_whether_it_is_heard()
	{
		var password = "pw";
		var vdj = new FakeTransport((request, _) =>
		{
			// The password variable is read on every request, so the change after the first read
			// turns all later requests into 401 replies.
			if (request.Headers.Authorization?.Parameter != password) return (HttpStatusCode.Unauthorized, "");
			var script = Uri.UnescapeDataString(request.RequestUri!.Query);
			// Deck 3 gets an error text, so only decks 1 and 2 are expected. For "deck 1
			// get_title", script[^11] is the "1", which gives "Song 1". Any other query on deck 1
			// answers "true" and on deck 2 "false", which sets whether each deck is heard.
			return (HttpStatusCode.OK, script.Contains("deck 3") ? "error: no deck"
				: script.EndsWith("get_title") ? $"Song {script[^11]}" : script.EndsWith("get_artist") ? "Artist" : script.Contains("deck 1") ? "true" : "false");
		});
		var reader = new VdjReader(new VdjClient(8081, "pw", vdj), [1, 2, 3]);

		var reading = await reader.ReadAsync(default);
		// With the password changed, the second read at the end gets 401 and must report missing.
		password = "other";

		Assert.Equal([new(1, "Song 1", "Artist", true), new(2, "Song 2", "Artist", false)], reading.Decks);
		Assert.StartsWith("GET http://127.0.0.1:8081/query?script=deck 1 get_title", vdj.Sent[0]);
		Assert.Equal(SourceState.missing, (await reader.ReadAsync(default)).State);
	}

	[Fact]
	public async Task Whats_Now_Playing_reports_its_track_on_air_or_nothing()
	{
		// The album field is ignored; only artist and title reach the DeckState.
		var reply = """{"artist":"Artist","title":"Song","album":"x"}""";
		var reader = new WhatsNowPlayingReader(new WhatsNowPlayingServer(new FakeTransport((_, _) =>
			reply is null ? throw new HttpRequestException("refused") : (HttpStatusCode.OK, reply))));

		Assert.Equal([new DeckState(1, "Song", "Artist", true)], (await reader.ReadAsync(default)).Decks);
		// An empty object still counts as reading but yields no deck, while a null reply makes the
		// fake throw HttpRequestException, which must read as missing.
		reply = "{}";
		Assert.Equal((SourceState.reading, 0), await Read(reader));
		reply = null;
		Assert.Equal((SourceState.missing, 0), await Read(reader));
	}

	[Fact]
	public async Task Mixxx_reports_the_newest_track_of_its_newest_history()
	{
		var path = Path.Combine(folder, "mixxxdb.sqlite");
		// Playlist 1 holds its only entry at position 9, and playlist 2 holds tracks at positions
		// 1 and 2. The expected track 2 shows the later history playlist wins over the highest
		// position overall. Playlist 3 has hidden 0 and is not used.
		Sql(path, """
			CREATE TABLE library(id INTEGER PRIMARY KEY, artist TEXT, title TEXT);
			CREATE TABLE Playlists(id INTEGER PRIMARY KEY, name TEXT, hidden INTEGER);
			CREATE TABLE PlaylistTracks(id INTEGER PRIMARY KEY, playlist_id INTEGER, track_id INTEGER, position INTEGER);
			INSERT INTO library VALUES (1, 'Old', 'Yesterday'), (2, 'Artist', 'Song'), (3, 'Crate', 'Not played');
			INSERT INTO Playlists VALUES (1, 'history', 2), (2, 'history', 2), (3, 'crate', 0);
			INSERT INTO PlaylistTracks VALUES (1, 1, 1, 9), (2, 2, 1, 1), (3, 2, 2, 2), (4, 3, 3, 1);
			""");
		var running = true;
		// The running delegate is read on each call, so setting it false makes the same reader
		// report missing even though the file exists.
		var reader = new MixxxReader(new MixxxDatabase(path), () => running);

		Assert.Equal([new DeckState(1, "Song", "Artist", true)], (await reader.ReadAsync(default)).Decks);
		Assert.Equal((SourceState.missing, 0), await Read(new MixxxReader(new MixxxDatabase(path + ".gone"), () => true)));
		running = false;
		Assert.Equal((SourceState.missing, 0), await Read(reader));
	}

	[Fact]
	public async Task Djay_reports_the_newest_history_item()
	{
		var path = Path.Combine(folder, "MediaLibrary.db");
		Sql(path, "CREATE TABLE database2(collection TEXT, key TEXT, data BLOB)");
		// Two history rows and one "tracks" row are inserted; "Song", from the later history row,
		// is expected, and the "tracks" row is not read.
		foreach (var (collection, title) in new[] { ("historySessionItems", "Old"), ("historySessionItems", "Song"), ("tracks", "Other") })
			Sql(path, "INSERT INTO database2 VALUES ($c, 'k', $d)", ("$c", collection),
				("$d", Encoding.UTF8.GetBytes($"\u0001x\0\u0008{title}\0\u0008title\0\u0008Artist\0\u0008artist\0")));

		Assert.Equal([new DeckState(1, "Song", "Artist", true)], (await new DjayReader(new DjayDatabase(path), () => true).ReadAsync(default)).Decks);
	}

	[Fact]
	public async Task Spotify_reports_its_own_session_only()
	{
		// Only the session whose App passes the reader's filter survives; its false playing flag
		// shows up as a deck that is not heard.
		var sessions = new FakeSessions([new("Chrome", "Video", "Someone", true, null), new("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Song", "Artist", false, 200)]);

		Assert.Equal([new DeckState(1, "Song", "Artist", false)], (await new SpotifyAppReader(sessions, () => true).ReadAsync(default)).Decks);
		Assert.Equal((SourceState.missing, 0), await Read(new SpotifyAppReader(sessions, () => false)));
	}

	private sealed class FakeSessions(List<MediaSession> all) : IMediaSessions
	{
		/// <summary>
		/// The reader's predicate is applied to App, so the reader alone decides which sessions
		/// count.
		/// </summary>
		public Task<IReadOnlyList<MediaSession>> CurrentAsync(Func<string, bool> wanted) => Task.FromResult<IReadOnlyList<MediaSession>>([.. all.Where(s => wanted(s.App))]);
	}

	/// <summary>
	/// The "is var r" pattern always matches, so this always returns the state and the deck count.
	/// </summary>
	private static async Task<(SourceState, int)> Read(IDeckReading reader) => await reader.ReadAsync(default) is var r ? (r.State, r.Decks.Count) : default;

	private static void Sql(string path, string sql, params (string Name, object Value)[] values)
	{
		// Pooling is off so the file is released when the connection is disposed, which lets
		// Dispose delete the folder.
		using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
		command.ExecuteNonQuery();
	}
}
