using System.Text;
using Microsoft.Data.Sqlite;

namespace Bridge.Core;

// Mixxx and djay write what they play into their own SQLite files; the newest entry is the
// track that is on air. The files are only ever opened read-only.
internal static class HistoryFile
{
	public static SqliteConnection Open(string path)
	{
		var connection = new SqliteConnection(new SqliteConnectionStringBuilder
			{ DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
		connection.Open();
		return connection;
	}

	public static DeckReading Read(Func<bool> running, Func<DeckState?> newest)
	{
		if (!running()) return new(SourceState.missing, []);
		try { return new(SourceState.reading, newest() is { } deck ? [deck] : []); }
		catch (SqliteException) { return new(SourceState.missing, []); }
	}
}

public sealed class MixxxDatabase(string? path = null)
{
	private readonly string path = path ?? Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mixxx", "mixxxdb.sqlite");

	// Mixxx logs a track in its history (the playlist with hidden = 2) when it becomes the deck heard.
	public DeckState? Newest()
	{
		using var connection = HistoryFile.Open(path);
		using var command = connection.CreateCommand();
		command.CommandText = """
			SELECT l.title, l.artist FROM PlaylistTracks t JOIN library l ON l.id = t.track_id
			WHERE t.playlist_id = (SELECT id FROM Playlists WHERE hidden = 2 ORDER BY id DESC LIMIT 1)
			ORDER BY t.position DESC LIMIT 1
			""";
		using var row = command.ExecuteReader();
		return row.Read() ? new DeckState(1, row.IsDBNull(0) ? "" : row.GetString(0), row.IsDBNull(1) ? "" : row.GetString(1), true) : null;
	}
}

public sealed class MixxxReader(MixxxDatabase database, Func<bool> running) : IDeckReading
{
	public Task<DeckReading> ReadAsync(CancellationToken stop) => Task.FromResult(HistoryFile.Read(running, database.Newest));
}

public sealed class DjayDatabase(string? path = null)
{
	private readonly string path = path ?? Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "djay", "djay Media Library", "MediaLibrary.db");

	public DeckState? Newest()
	{
		using var connection = HistoryFile.Open(path);
		using var command = connection.CreateCommand();
		command.CommandText = "SELECT data FROM database2 WHERE collection = 'historySessionItems' ORDER BY rowid DESC LIMIT 1";
		if (command.ExecuteScalar() is not byte[] data) return null;
		// NUL-ended strings, each value just before its key's name; a leading type byte is no part of it.
		var parts = Encoding.UTF8.GetString(data).Split('\0').Select(p => string.Concat(p.SkipWhile(char.IsControl))).ToList();
		string Value(string key) => parts.IndexOf(key) is > 0 and var i ? parts[i - 1] : "";
		return Value("title") is { Length: > 0 } title ? new DeckState(1, title, Value("artist"), true) : null;
	}
}

public sealed class DjayReader(DjayDatabase database, Func<bool> running) : IDeckReading
{
	public Task<DeckReading> ReadAsync(CancellationToken stop) => Task.FromResult(HistoryFile.Read(running, database.Newest));
}
