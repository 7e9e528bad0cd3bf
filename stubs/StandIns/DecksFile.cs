// The decks a stand-in player reports, from a JSON file read again on every request, so that
// editing the file is playing: [{"deck":1,"title":"..","artist":"..","playing":true,"onAir":true}]
using System.Text.Json;

internal sealed record DeckLine(int Deck, string Title, string Artist, bool Playing, bool OnAir)
{
	public static IReadOnlyList<DeckLine> Read(string path)
	{
		try { return JsonSerializer.Deserialize<List<DeckLine>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? []; }
		catch (Exception error) when (error is IOException or JsonException) { return []; }
	}
}
