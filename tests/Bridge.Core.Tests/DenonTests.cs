/*
 * Runs the denon player from StandIns as a separate dotnet process and checks a DenonReader
 * against it over loopback. Each test gets its own temp decks file and a UDP port the system
 * reported free, and the player is told to announce to that port so the two meet there. Discovery
 * and subscriptions take time, so each check polls the reader through Until instead of reading
 * once. Dispose kills the player, if one was started, and deletes the decks file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bridge.Core;

namespace Bridge.Core.Tests;

// The peer is the denon stand-in's player, run from its build beside this one.
public class DenonTests : IDisposable
{
	private readonly string decks = Path.GetTempFileName();
	private readonly int port = FreeUdpPort();
	private Process? player;

	public void Dispose()
	{
		player?.Kill();
		File.Delete(decks);
	}

	/// <summary>
	/// Binding to port 0 lets the system pick a free port, which is read before the socket closes
	/// on return.
	/// </summary>
	private static int FreeUdpPort()
	{
		using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
	}

	private void StartPlayer()
	{
		// Swaps the test project's path segment for the StandIns one in this build's output
		// folder, so both projects must be built with the same configuration.
		var standIns = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Bridge.Core.Tests"), Path.Combine("stubs", "StandIns"));
		player = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(standIns, "StandIns.dll"), "denon", "--decks", decks, "--announce-port", $"{port}"])
			{ RedirectStandardOutput = true });
	}

	private static async Task<DeckReading> Until(IDeckReading reader, Func<DeckReading, bool> done)
	{
		var reading = await reader.ReadAsync(default);
		// One read up front, then up to 150 more 100 ms apart (about 15 seconds); the last reading
		// comes back even if done never held, so the caller's assert shows what was seen.
		for (var i = 0; i < 150 && !done(reading); i++, reading = await reader.ReadAsync(default)) await Task.Delay(100);
		return reading;
	}

	[Fact]
	public async Task The_reader_follows_a_player_that_changes_goes_and_comes_back()
	{
		File.WriteAllText(decks, """
			[{"deck":1,"title":"Sway","artist":"Michael Bublé","playing":true,"onAir":true},
			 {"deck":2,"title":"Quizás","artist":"Nat King Cole","playing":true,"onAir":false}]
			""");
		await using var reader = new DenonReader(new StageLinQLink(port));
		Assert.Equal(SourceState.missing, (await reader.ReadAsync(default)).State);
		StartPlayer();

		var reading = await Until(reader, r => r.Decks.Count == 2);
		Assert.Equal("Stand-in Prime", reading.Program);
		Assert.Equal([new(1, "Sway", "Michael Bublé", true), new(2, "Quizás", "Nat King Cole", false)], reading.Decks);

		File.WriteAllText(decks, """[{"deck":2,"title":"Quizás","artist":"Nat King Cole","playing":true,"onAir":true}]""");
		Assert.True((await Until(reader, r => r.Decks is [{ Deck: 2, OnAir: true }])).Decks is [{ Deck: 2, OnAir: true }]);

		player!.Kill();
		Assert.Equal(SourceState.missing, (await Until(reader, r => r.State == SourceState.missing)).State);
		StartPlayer();
		Assert.Equal(SourceState.reading, (await Until(reader, r => r.State == SourceState.reading)).State);

		await reader.DisposeAsync();
		// Binding the announcement port again only succeeds if disposing the reader let go of it;
		// otherwise this throws and the test fails.
		using var free = new UdpClient(new IPEndPoint(IPAddress.Any, port));
	}
}
