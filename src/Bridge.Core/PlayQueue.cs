/*
 * Holds the plays not yet answered. They are loaded from a JSON file once, at construction, and
 * the whole file is rewritten after every change. A missing, unreadable or malformed file starts
 * an empty queue.
 */
using System.Text.Json;

namespace Bridge.Core;

// The plays the server hasn't answered yet, kept in a file so a restart loses none.
public sealed class PlayQueue(string path)
{
	private readonly List<PlayEvent> pending = Load(path);

	public IReadOnlyList<PlayEvent> Pending => pending;

	public void Add(PlayEvent play) { pending.Add(play); Save(); }

	/// <summary>
	/// The file is rewritten only when a play with that id was actually removed.
	/// </summary>
	public void Remove(string id) { if (pending.RemoveAll(p => p.Id == id) > 0) Save(); }

	private void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		File.WriteAllText(path, JsonSerializer.Serialize(pending, JsonSerializerOptions.Web));
	}

	private static List<PlayEvent> Load(string path)
	{
		try { return JsonSerializer.Deserialize<List<PlayEvent>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? []; }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
	}
}
