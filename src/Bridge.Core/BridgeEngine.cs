/*
 * Each step reads the source's decks, queues newly counted plays while sharing is on, sends the
 * queue, refreshes the gig when due, and then builds a status from all of it. The five plays the
 * server answered last are kept newest first so they can be hidden or taken back. Every server
 * call goes through Tried, which stores a problem message instead of throwing, so the outcome of
 * the last call decides what the status shows. Sending, undoing and ending the gig reset gigAt, so
 * the next step fetches the gig again.
 */
using System.Net;

namespace Bridge.Core;

// One source, one server, one queue: reads, counts, sends and says how it went.
public sealed class BridgeEngine(IDeckReading reader, ServerClient server, PlayQueue queue, PlayDetector detector, bool sharing)
	: IAsyncDisposable
{
	/// <summary>
	/// Caps both the kept sent list and the Recent list in the status at five entries.
	/// </summary>
	private const int Handful = 5;
	private static readonly TimeSpan GigEvery = TimeSpan.FromSeconds(30);

	private readonly List<SentPlay> sent = []; // newest first
	private GigState? gig;
	/// <summary>
	/// MinValue makes the first step fetch the gig, because now minus MinValue is far beyond 30
	/// seconds.
	/// </summary>
	private DateTimeOffset gigAt = DateTimeOffset.MinValue;
	/// <summary>
	/// Set by the last failed server call and cleared by the next success. While it is set, it
	/// replaces the gig's title and line in the status.
	/// </summary>
	private (string Title, string Line)? problem;

	public void SetSharing(bool on) => sharing = on;

	public async Task<BridgeStatus> StepAsync(DateTimeOffset now, CancellationToken stop)
	{
		var reading = await reader.ReadAsync(stop);
		// Detection runs even while sharing is off. Plays counted then are dropped rather than
		// queued later, because the detector has already marked them counted.
		foreach (var play in detector.Update(reading.Decks, now))
			if (sharing) queue.Add(play);
		if (sharing) await Tried(SendQueueAsync);
		// gigAt moves only when the fetch succeeds, so a failed fetch is tried again on the next
		// step. It runs after sending, so a reset made by a send takes effect in the same step.
		if (now - gigAt >= GigEvery && await Tried(async () => gig = await server.GigAsync())) gigAt = now;
		return Status(reading);
	}

	// In order; the first that doesn't go out keeps its place and the rest wait behind it.
	private async Task SendQueueAsync()
	{
		// ToList copies the list because Remove changes the queue inside the loop. An exception
		// from SendAsync leaves that play and every later one queued.
		foreach (var play in queue.Pending.ToList())
		{
			var reply = await server.SendAsync(play);
			// A refused play leaves the queue as well, because the server answered; it is recorded
			// as refused instead of being sent again.
			queue.Remove(play.Id);
			Sent(new SentPlay(play, reply.Shown ? PlayStatus.Shown : PlayStatus.Refused, reply.Refusal));
			gigAt = DateTimeOffset.MinValue;
		}
	}

	private void Sent(SentPlay play)
	{
		sent.Insert(0, play);
		// Example: with five kept, inserting a sixth at the front makes six, and the oldest, now
		// at index five, is dropped.
		if (sent.Count > Handful) sent.RemoveAt(Handful);
	}

	/// <summary>
	/// The index of the newest shown play is taken before the call. Its status changes only after
	/// the server call succeeds.
	/// </summary>
	public Task HideCurrentAsync() =>
		sent.FindIndex(p => p.Status == PlayStatus.Shown) is var i and >= 0
			? Tried(async () =>
			{
				await server.HideAsync(sent[i].Event.Id);
				sent[i] = sent[i] with { Status = PlayStatus.Hidden };
			})
			: Task.CompletedTask;

	// A play still waiting just leaves the queue; one already shown is taken back from the gig.
	public Task UndoLastAsync()
	{
		if (queue.Pending.Count > 0)
		{
			// Pending[^1] is the newest queued play, since Add appends.
			queue.Remove(queue.Pending[^1].Id);
			return Task.CompletedTask;
		}
		// Only shown or hidden plays can be taken back; refused ones are skipped. The entry is
		// dropped only after the server accepts.
		return sent.FindIndex(p => p.Status is PlayStatus.Shown or PlayStatus.Hidden) is var i and >= 0
			? Tried(async () =>
			{
				await server.TakeBackAsync(sent[i].Event.Id);
				sent.RemoveAt(i);
				gigAt = DateTimeOffset.MinValue;
			})
			: Task.CompletedTask;
	}

	public Task EndGigAsync() => Tried(async () =>
	{
		await server.EndGigAsync();
		gig = null;
		gigAt = DateTimeOffset.MinValue;
	});

	// Network and server failures are shown, not thrown: the next step tries again.
	private async Task<bool> Tried(Func<Task> call)
	{
		try
		{
			await call();
			problem = null;
			return true;
		}
		catch (ServerException error) when (error.Status == HttpStatusCode.Unauthorized)
		{
			problem = ("This bridge isn’t paired any more", "Pair it again with a code from Playlist Tools. Songs wait here until then.");
		}
		catch (ServerException error)
		{
			problem = ("Playlist Tools said no", error.Message);
		}
		catch (Exception error) when (error is HttpRequestException or TimeoutException or TaskCanceledException)
		{
			problem = ("Playlist Tools can’t be reached", "Songs wait here and go out once it answers.");
		}
		// Exceptions other than those caught above still reach the caller.
		return false;
	}

	private BridgeStatus Status(DeckReading reading)
	{
		// A gig that isn't live counts as none, so the title and line fall back to the defaults
		// unless a problem is set.
		var live = gig is { Live: true } ? gig : null;
		// Recent lists waiting plays newest first, then answered ones, cut to five: with two
		// waiting and five sent, it shows both waiting plays and the three newest sent.
		return new BridgeStatus
		{
			Sharing = sharing,
			Source = reading.State,
			Program = reading.Program,
			IsLive = live is not null,
			GigTitle = problem?.Title ?? live?.Title ?? "No gig yet",
			GigLine = problem?.Line ?? live?.Line ?? "Your gig starts with the first song you share.",
			Gig = live?.Url is { } url ? new Gig(url, live.Screen ?? url) : null,
			Decks = reading.Decks,
			Recent = [.. queue.Pending.Reverse().Select(p => new SentPlay(p, PlayStatus.Waiting, null)).Concat(sent).Take(Handful)],
		};
	}

	public async ValueTask DisposeAsync()
	{
		// Only the reader is disposed here, asynchronously when it supports that.
		if (reader is IAsyncDisposable closing) await closing.DisposeAsync();
		else (reader as IDisposable)?.Dispose();
	}
}
