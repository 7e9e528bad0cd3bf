// Stands in for VirtualDJ with its Network Control plugin: answers GET /query?script=deck N
// get_title | get_artist | is_audible from the decks file, for the right Bearer password only.
// No mixing, no audio: just the answers the bridge asks for.
using System.Text.RegularExpressions;

internal static class VdjStandIn
{
	public static Task RunAsync(string[] args)
	{
		var builder = WebApplication.CreateBuilder(args);
		builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "80"}");
		var app = builder.Build();
		var password = app.Configuration["password"] ?? "";
		var decks = app.Configuration["decks"] ?? "decks.json";
		app.MapGet("/query", (HttpRequest request, string script) =>
		{
			if (request.Headers.Authorization.ToString() != $"Bearer {password}") return Results.Unauthorized();
			var asked = Regex.Match(script, @"^deck (\d+) (get_title|get_artist|is_audible)$");
			if (!asked.Success) return Results.Text("error: unknown script");
			var deck = DeckLine.Read(decks).FirstOrDefault(d => d.Deck == int.Parse(asked.Groups[1].Value));
			return Results.Text(asked.Groups[2].Value switch
			{
				"get_title" => deck?.Title ?? "",
				"get_artist" => deck?.Artist ?? "",
				_ => deck is { Playing: true, OnAir: true } ? "true" : "false",
			});
		});
		return app.RunAsync();
	}
}
