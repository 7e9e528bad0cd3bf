namespace Bridge.Core;

// Runs one engine at a time, built from the settings, and steps it every couple of seconds.
// Commands wait for the step under way, so an engine is only ever used by one caller.
public sealed class BridgeLoop(
	Func<BridgeSettings, CancellationToken, BridgeEngine> build,
	Func<TimeSpan, CancellationToken, Task> delay,
	Action<BridgeStatus> show,
	Func<DateTimeOffset> now,
	Action<Exception> error) : IAsyncDisposable
{
	private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
	private readonly SemaphoreSlim starts = new(1, 1), gate = new(1, 1);
	private BridgeEngine? engine;
	private CancellationTokenSource stop = new();
	private Task running = Task.CompletedTask;

	public async Task StartAsync(BridgeSettings settings)
	{
		await starts.WaitAsync();
		try
		{
			await StopAsync();
			if (!settings.IsComplete) return;
			stop = new CancellationTokenSource();
			engine = build(settings, stop.Token);
			running = RunAsync(engine, stop.Token);
		}
		finally { starts.Release(); }
	}

	private async Task RunAsync(BridgeEngine current, CancellationToken token)
	{
		await Task.Yield();
		while (!token.IsCancellationRequested)
		{
			// One step going wrong is said and the next one tries again.
			try { await Locked(() => StepAsync(current, token)); }
			catch (Exception failure) when (!token.IsCancellationRequested) { error(failure); }
			catch (Exception) { return; }
			try { await delay(Every, token); }
			catch (OperationCanceledException) { return; }
		}
	}

	private async Task StepAsync(BridgeEngine current, CancellationToken token) =>
		show(await current.StepAsync(now(), token));

	public Task SetSharingAsync(bool on) => Command(e => { e.SetSharing(on); return Task.CompletedTask; });
	public Task HideCurrentAsync() => Command(e => e.HideCurrentAsync());
	public Task UndoLastAsync() => Command(e => e.UndoLastAsync());
	public Task EndGigAsync() => Command(e => e.EndGigAsync());

	// Done between steps, and shown at once rather than at the next step.
	private Task Command(Func<BridgeEngine, Task> command) => Locked(async () =>
	{
		if (engine is not { } current) return;
		await command(current);
		await StepAsync(current, stop.Token);
	});

	private async Task Locked(Func<Task> work)
	{
		await gate.WaitAsync();
		try { await work(); }
		finally { gate.Release(); }
	}

	private async Task StopAsync()
	{
		await stop.CancelAsync();
		await running;
		await Locked(async () =>
		{
			if (engine is not null) await engine.DisposeAsync();
			engine = null;
		});
	}

	public async ValueTask DisposeAsync()
	{
		await starts.WaitAsync();
		try { await StopAsync(); }
		finally { starts.Release(); }
	}
}
