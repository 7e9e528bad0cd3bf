/*
 * Drives BridgeEngine and BridgeLoop with a scripted deck source, a FakeTransport answering as the
 * server, and a clock the tests move by hand. Each test gets a fresh temp folder for the queue
 * file, deleted in Dispose. The down flag makes every request fail as if the server were
 * unreachable, and live follows the gig: a posted play starts one and gig/end stops it. CountAfter
 * is 20 seconds, so a track seen on air and seen again 20 or more seconds later counts as a play.
 */
using System.Net;
using Bridge.Core;

namespace Bridge.Core.Tests;

public class LoopTests : IDisposable
{
	private sealed class Decks : IDeckReading
	{
		public List<DeckState> Now { get; set; } = [];
		public bool Fail { get; set; }
		/// <summary>
		/// Fail throws from ReadAsync itself rather than returning a faulted task; each reading
		/// gets its own copy of Now, so a test replacing Now can't change a reading already handed
		/// out.
		/// </summary>
		public Task<DeckReading> ReadAsync(CancellationToken stop) =>
			Fail ? throw new InvalidOperationException("boom") : Task.FromResult(new DeckReading(SourceState.reading, Now.ToList()));
	}

	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	private readonly Decks decks = new() { Now = [new(1, "Song", "Artist", true)] };
	private readonly FakeTransport server;
	private readonly BridgeSettings settings = new() { Key = "k", Source = Source.Mixxx, CountAfter = 20, Advanced = true, ServerUrl = "http://127.0.0.1:5080" };
	private DateTimeOffset clock = DateTimeOffset.Parse("2026-12-10T20:00:00Z");
	private bool down, live;

	public LoopTests() => server = new FakeTransport(Answer);
	public void Dispose() => Directory.Delete(folder, true);

	private (HttpStatusCode, string) Answer(HttpRequestMessage request, string body)
	{
		// FakeTransport records the request before calling this, so attempts made while down still
		// show in Sent.
		if (down) throw new HttpRequestException("down");
		var path = request.RequestUri!.AbsolutePath;
		if (path.EndsWith("/plays")) live = true;
		if (path.EndsWith("/gig/end")) live = false;
		// Only a request ending in /gig gets a gig; /plays answers shown, or a refusal when the
		// body contains Again; hide, delete and gig/end get 200 with an empty body.
		return (HttpStatusCode.OK, path.EndsWith("/gig")
			? live ? """{"live":true,"title":"Salsa Night","line":"1 song","url":"https://x.example/gigs/1","screen":"https://x.example/gigs/1/screen"}""" : """{"live":false}"""
			: path.EndsWith("/plays") ? body.Contains("Again") ? """{"shown":false,"refusal":"Already played in this gig"}""" : """{"shown":true}""" : "");
	}

	// Built as BridgeModel.Build builds it.
	private BridgeEngine Build(BridgeSettings s, CancellationToken stop) => new(decks,
		new ServerClient(new Uri(s.Server), s.Key, s.Source, server, BridgeAgent.UserAgent("1.0"), stop),
		new PlayQueue(Path.Combine(folder, "queue.json")), new PlayDetector(TimeSpan.FromSeconds(s.CountAfter)), s.Sharing);

	/// <summary>
	/// Moves the shared clock before the step; 0 repeats the last instant, used to put a new track
	/// in view, and 25 then takes it past CountAfter.
	/// </summary>
	private async Task<BridgeStatus> Step(BridgeEngine engine, int seconds = 10) => await engine.StepAsync(clock = clock.AddSeconds(seconds), default);

	/// <summary>
	/// Matches a POST to .../plays followed by its body; hide lines go on with /{id}/hide and so
	/// don't match.
	/// </summary>
	private IEnumerable<string> Plays => server.Sent.Where(s => s.StartsWith("POST") && s.Contains("/plays "));

	[Fact]
	public async Task The_loop_sends_a_track_once_it_counts_and_goes_on_after_an_error()
	{
		var shown = new List<BridgeStatus>();
		var errors = new List<Exception>();
		// The delay ignores the interval but honours the token, so steps run about 5 ms apart and
		// disposal stops the loop; each call to now adds 10 seconds, so the song is heard for 0,
		// 10, then 20 seconds and counts on the third step.
		await using var loop = new BridgeLoop(Build, (_, stop) => Task.Delay(5, stop),
			status => { lock (shown) shown.Add(status); }, () => clock = clock.AddSeconds(10), errors.Add);

		await loop.StartAsync(settings);
		// Each wait polls every 10 ms for at most 400 rounds, about 4 seconds, and the asserts
		// below then check what was reached.
		for (var i = 0; i < 400 && Count() < 5; i++) await Task.Delay(10);
		decks.Fail = true;
		// A failing read must reach the error callback without ending the loop; the next wait
		// shows that steps resume once reads succeed.
		for (var i = 0; i < 400 && errors.Count == 0; i++) await Task.Delay(10);
		decks.Fail = false;
		var after = Count();
		for (var i = 0; i < 400 && Count() == after; i++) await Task.Delay(10);

		Assert.IsType<InvalidOperationException>(errors[0]);
		Assert.True(Count() > after);
		// Exactly one post: a loaded track is counted once, however many later steps still see it.
		var play = Assert.Single(Plays);
		Assert.Contains("\"title\":\"Song\"", play);
		var last = shown[^1];
		Assert.Equal(PlayStatus.Shown, Assert.Single(last.Recent).Status);
		// The post to /plays switched the fake's gig live, so the last status carries its title,
		// line and screen URL.
		Assert.True(last.IsLive);
		Assert.Equal(("Salsa Night", "1 song", "https://x.example/gigs/1/screen"), (last.GigTitle, last.GigLine, last.Gig!.Screen.AbsoluteUri));
		int Count() { lock (shown) return shown.Count; }
	}

	[Fact]
	public void Only_time_on_air_counts_and_a_new_track_starts_over()
	{
		// With 30 seconds needed: One is seen on air (heard 0), 20 s later off air (heard 20), and
		// the 100 s off air add nothing. Two starts over at 0, reaches 25, then 30 and counts
		// once; the next 60 s bring no second play.
		var detector = new PlayDetector(TimeSpan.FromSeconds(30));
		var at = clock;
		IReadOnlyList<PlayEvent> Seen(string title, bool onAir, int seconds) =>
			detector.Update([new DeckState(1, title, "Artist", onAir)], at = at.AddSeconds(seconds));

		Assert.Empty(Seen("One", true, 0));
		Assert.Empty(Seen("One", false, 20));
		Assert.Empty(Seen("One", true, 100));
		Assert.Empty(Seen("Two", true, 5));
		Assert.Empty(Seen("Two", true, 25));
		Assert.Equal("Two", Assert.Single(Seen("Two", true, 5)).Title);
		Assert.Empty(Seen("Two", true, 60));
	}

	[Fact]
	public async Task Plays_wait_in_the_queue_across_a_restart_and_go_out_in_order_with_the_same_id()
	{
		down = true;
		await using (var engine = Build(settings, default))
		{
			await Step(engine, 0);
			await Step(engine, 25);
			decks.Now = [new(1, "Next", "Artist", true)];
			await Step(engine, 0);
			var status = await Step(engine, 25);
			// Recent is newest first, so Next leads though Song counted first.
			Assert.Equal(["Next", "Song"], status.Recent.Select(p => p.Event.Title));
			Assert.All(status.Recent, p => Assert.Equal(PlayStatus.Waiting, p.Status));
			Assert.Equal("Playlist Tools can’t be reached", status.GigTitle);
		}
		// The first attempt was recorded even though it failed; the resend must match it exactly,
		// id and body alike, and go out before Next.
		var lost = Plays.First();
		down = false;
		await using (var engine = Build(settings, default))
		{
			var status = await Step(engine);
			Assert.Equal(["Next", "Song"], status.Recent.Select(p => p.Event.Title));
			Assert.All(status.Recent, p => Assert.Equal(PlayStatus.Shown, p.Status));
		}
		Assert.Equal(lost, Plays.ToList()[^2]);
		Assert.Contains("Next", Plays.Last());
	}

	[Fact]
	public async Task A_key_the_server_no_longer_knows_stays_said()
	{
		// Every request gets 401, and an hour-long CountAfter keeps any play from counting, so no
		// play is sent; the second step checks the message is still shown a step later.
		var engine = new BridgeEngine(decks, new ServerClient(new Uri(settings.Server), "k", Source.Mixxx,
			new FakeTransport((_, _) => (HttpStatusCode.Unauthorized, "")), "x/1", default), new PlayQueue(Path.Combine(folder, "q.json")),
			new PlayDetector(TimeSpan.FromHours(1)), true);
		await Step(engine);
		Assert.Equal("This bridge isn’t paired any more", (await Step(engine, 1)).GigTitle);
	}

	[Fact]
	public async Task Commands_reach_the_server_and_show_in_the_status()
	{
		await using var engine = Build(settings, default);
		await Step(engine, 0);
		await Step(engine, 25);
		decks.Now = [new(1, "Again", "Artist", true)];
		await Step(engine, 0);
		// The fake refuses any play whose body contains Again, so the newest entry carries that
		// refusal.
		Assert.Equal("Already played in this gig", (await Step(engine, 25)).Recent[0].Refusal);

		await engine.HideCurrentAsync();
		// Newest first puts Song, the play that was shown, at index 1.
		Assert.Equal(PlayStatus.Hidden, (await Step(engine)).Recent[1].Status);
		await engine.UndoLastAsync();
		// Undoing removes Song, leaving only the refused Again.
		Assert.Equal(["Again"], (await Step(engine)).Recent.Select(p => p.Event.Title));
		await engine.EndGigAsync();
		// The gig/end call turned the fake's live flag off, so the next gig read is not live.
		Assert.False((await Step(engine)).IsLive);
		Assert.Contains(server.Sent, s => s.StartsWith("POST") && s.EndsWith("/hide"));
		Assert.Contains(server.Sent, s => s.StartsWith("DELETE"));

		// With sharing off, Quiet still reaches 25 seconds on air, yet no request may mention it.
		engine.SetSharing(false);
		decks.Now = [new(1, "Quiet", "Artist", true)];
		await Step(engine, 0);
		Assert.False((await Step(engine, 25)).Sharing);
		Assert.DoesNotContain(server.Sent, s => s.Contains("Quiet"));
	}
}
