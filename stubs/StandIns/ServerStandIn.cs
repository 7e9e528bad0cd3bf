// Stands in for the Playlist Tools server: the bridge's API as DESIGN.md's contract gives it
// (pair, gig, plays, hide, take back, end gig) and plain-text pages for the gigs, all in memory.
// It is not the real service: nothing is kept after it stops.
using System.Security.Cryptography;

internal static class ServerStandIn
{
	private sealed record Play(string Id, string Title, string Artist)
	{
		public bool Hidden { get; set; }
	}

	private sealed class Gig(int number)
	{
		public int Number => number;
		public bool Live { get; set; } = true;
		public List<Play> Shown { get; } = [];
	}

	// One paired bridge: its gig now, and each play's answer, so a resend is answered as before.
	private sealed class Bridge
	{
		public Gig? Gig { get; set; }
		public Dictionary<string, object> Answers { get; } = [];
	}

	private sealed record CodeBody(string? Code);
	private sealed record PlayBody(string Id, string Title, string Artist, DateTimeOffset PlayedAt, int Deck, string? Source);

	private static readonly Lock Guard = new();
	private static readonly Dictionary<string, Bridge> Bridges = [];
	private static readonly List<Gig> Gigs = [];
	private static string code = NewCode();

	public static Task RunAsync(string[] args)
	{
		var app = WebApplication.Create(args);
		Console.WriteLine($"Pairing code: {code}");
		app.MapPost("/api/bridge/pair", (CodeBody body) => Locked(() =>
		{
			if (!string.Equals(body.Code?.Replace(" ", "").Replace("-", ""), code, StringComparison.OrdinalIgnoreCase))
				return Results.NotFound(new { error = "That code isn’t known, or it was used already. Get a new one in Playlist Tools." });
			var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
			Bridges[key] = new();
			code = NewCode();
			Console.WriteLine($"Paired bridge {Bridges.Count}. Next pairing code: {code}");
			return Results.Ok(new { key, summary = $"Bridge {Bridges.Count} on the stand-in server" });
		}));
		app.MapGet("/api/bridge/gig", (HttpRequest request) => Known(request, bridge => Results.Ok(
			bridge.Gig is { } gig
				? new { live = true, title = $"Gig {gig.Number}", line = $"{gig.Shown.Count(p => !p.Hidden)} songs shown",
					url = Page(request, $"gigs/{gig.Number}"), screen = Page(request, $"gigs/{gig.Number}/screen") }
				: (object)new { live = false })));
		app.MapPost("/api/bridge/plays", (HttpRequest request, PlayBody play) => Known(request, bridge =>
		{
			if (bridge.Answers.TryGetValue(play.Id, out var before)) return Results.Ok(before);
			if (bridge.Gig is null) Gigs.Add(bridge.Gig = new Gig(Gigs.Count + 1));
			object answer = new { shown = false, refusal = "Already played in this gig" };
			if (!bridge.Gig.Shown.Any(p => Same(p.Title, play.Title) && Same(p.Artist, play.Artist)))
			{
				bridge.Gig.Shown.Add(new Play(play.Id, play.Title, play.Artist));
				answer = new { shown = true };
			}
			return Results.Ok(bridge.Answers[play.Id] = answer);
		}));
		app.MapPost("/api/bridge/plays/{id}/hide", (HttpRequest request, string id) => Known(request, bridge =>
		{
			if (bridge.Gig?.Shown.Find(p => p.Id == id) is not { } play) return Results.NotFound(new { error = "No such song in this gig." });
			play.Hidden = true;
			return Results.Ok();
		}));
		app.MapDelete("/api/bridge/plays/{id}", (HttpRequest request, string id) => Known(request, bridge =>
			bridge.Gig?.Shown.RemoveAll(p => p.Id == id) > 0 ? Results.Ok() : Results.NotFound(new { error = "No such song in this gig." })));
		app.MapPost("/api/bridge/gig/end", (HttpRequest request) => Known(request, bridge =>
		{
			if (bridge.Gig is { } gig) gig.Live = false;
			bridge.Gig = null;
			return Results.Ok();
		}));
		app.MapGet("/gigs", (HttpRequest request) => Locked(() => Results.Text(
			$"Pairing code: {code}\n" + string.Concat(Gigs.Select(g =>
				$"Gig {g.Number} ({(g.Live ? "live" : "ended")}): {g.Shown.Count(p => !p.Hidden)} songs, {Page(request, $"gigs/{g.Number}")}\n")))));
		app.MapGet("/gigs/{n:int}", (int n) => Locked(() => Gigs.ElementAtOrDefault(n - 1) is { } gig
			? Results.Text(string.Concat(Shown(gig).Select(p => $"{p.Title} – {p.Artist}\n")))
			: Results.NotFound()));
		app.MapGet("/gigs/{n:int}/screen", (int n) => Locked(() => Gigs.ElementAtOrDefault(n - 1) is { } gig
			? Results.Text(Shown(gig).LastOrDefault() is { } p ? $"Now: {p.Title} – {p.Artist}\n" : "Nothing yet\n")
			: Results.NotFound()));
		app.MapGet("/guide/bridge", () => Results.Text("Pair the bridge with the code shown on /gigs, then play: songs show here once they count.\n"));
		return app.RunAsync();
	}

	private static IResult Locked(Func<IResult> answer) { lock (Guard) return answer(); }

	private static IResult Known(HttpRequest request, Func<Bridge, IResult> answer) => Locked(() =>
		Bridges.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var bridge)
			? answer(bridge)
			: Results.Json(new { error = "This bridge’s key isn’t known. Pair it again." }, statusCode: 401));

	private static IEnumerable<Play> Shown(Gig gig) => gig.Shown.Where(p => !p.Hidden);
	private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
	private static string Page(HttpRequest request, string path) => $"{request.Scheme}://{request.Host}/{path}";
	private static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
}
