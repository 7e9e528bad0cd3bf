// Stands in for What's Now Playing's web server on 127.0.0.1:8899: GET /v1/last answers the
// first deck of the decks file that is playing and on air, or {} when there is none.
internal static class WnpStandIn
{
	public static Task RunAsync(string[] args)
	{
		var builder = WebApplication.CreateBuilder(args);
		builder.WebHost.UseUrls("http://127.0.0.1:8899");
		var app = builder.Build();
		var decks = app.Configuration["decks"] ?? "decks.json";
		app.MapGet("/v1/last", () => DeckLine.Read(decks).FirstOrDefault(d => d.Playing && d.OnAir) is { } deck
			? Results.Json(new { artist = deck.Artist, title = deck.Title })
			: Results.Json(new { }));
		return app.RunAsync();
	}
}
