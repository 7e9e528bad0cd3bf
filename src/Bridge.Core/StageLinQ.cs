/*
 * Frame builds and parses the wire format. StageLinQLink runs one background loop: it waits on the
 * UDP port for an announcement, connects to the announced port, finds the StateMap service,
 * subscribes to four values for each of decks 1 to 4, and stores every update by path. Any failure
 * clears the stored values and starts discovery again after half a second. DenonReader starts that
 * loop on its first read and turns the latest values into deck states, with the player's name as
 * the program.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Bridge.Core;

// StageLinQ's numbers are big-endian; its strings are a uint32 byte length and UTF-16BE.
internal sealed class Frame
{
	/// <summary>
	/// Only announcements carrying this action are followed.
	/// </summary>
	public const string Howdy = "DISCOVERER_HOWDY_";
	/// <summary>
	/// Written after the smaa tag in each subscription message.
	/// </summary>
	public const uint Subscribe = 0x7d2;
	private readonly List<byte> bytes = [];

	public Frame U32(uint value) => Raw([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
	public Frame U16(int value) => Raw([(byte)(value >> 8), (byte)value]);
	/// <summary>
	/// The prefix is the byte count, not the character count: "ab" gives a prefix of 4, then four
	/// bytes.
	/// </summary>
	public Frame Text(string text) => U32((uint)Encoding.BigEndianUnicode.GetByteCount(text)).Raw(Encoding.BigEndianUnicode.GetBytes(text));
	public Frame Raw(ReadOnlySpan<byte> raw) { bytes.AddRange(raw); return this; }

	public byte[] ToArray() => [.. bytes];
	// StateMap messages go with their length in front.
	public byte[] Framed => new Frame().U32((uint)bytes.Count).Raw(ToArray()).ToArray();

	public static async Task<byte[]> Bytes(Stream from, int count, CancellationToken stop = default)
	{
		var read = new byte[count];
		// ReadExactlyAsync throws if the stream ends early, so a truncated message fails the whole
		// read instead of returning short.
		await from.ReadExactlyAsync(read, stop);
		return read;
	}

	public static async Task<uint> U32(Stream from, CancellationToken stop = default) => BinaryPrimitives.ReadUInt32BigEndian(await Bytes(from, 4, stop));
	public static async Task<int> U16(Stream from, CancellationToken stop = default) => BinaryPrimitives.ReadUInt16BigEndian(await Bytes(from, 2, stop));
	public static async Task<string> Text(Stream from, CancellationToken stop = default) =>
		Encoding.BigEndianUnicode.GetString(await Bytes(from, (int)await U32(from, stop), stop));
}

// Finds a Denon player by its announcements, follows its StateMap service and keeps the
// latest value of each deck's track, play state and mixer volume. It only listens for
// announcements and never sends any.
public sealed class StageLinQLink(int discoveryPort = 51337) : IAsyncDisposable
{
	private readonly CancellationTokenSource stop = new();
	/// <summary>
	/// Filled by the background loop while DenonReader looks values up from other threads.
	/// </summary>
	private readonly ConcurrentDictionary<string, JsonElement> values = new();
	/// <summary>
	/// A random 16-byte value, written into the opening message of both connections.
	/// </summary>
	private readonly byte[] token = Guid.NewGuid().ToByteArray();
	private Task? running;
	/// <summary>
	/// Set only once the subscriptions have gone out, and cleared on failure. It is volatile
	/// because it is read from other threads.
	/// </summary>
	private volatile string? device;

	// The player's name, while one is connected.
	public string? Device => device;

	public JsonElement? Value(string path) => values.TryGetValue(path, out var value) ? value : null;

	/// <summary>
	/// Later calls keep the loop that is already running.
	/// </summary>
	public void Start() => running ??= Task.Run(RunAsync);

	private async Task RunAsync()
	{
		while (!stop.IsCancellationRequested)
		{
			try
			{
				// Binds every interface on the discovery port, with a new socket for each round.
				using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, discoveryPort));
				var (name, player) = await DiscoverAsync(udp);
				// Announcements heard while following would be stale by the time they were read.
				udp.Dispose();
				await FollowAsync(name, player);
			}
			catch (Exception) when (!stop.IsCancellationRequested)
			{
				// The player went away or never answered; look for it again shortly.
				device = null;
				values.Clear();
				// ContinueWith swallows the delay's cancellation, so the loop condition ends the
				// loop, not an exception.
				await Task.Delay(500, stop.Token).ContinueWith(_ => { });
			}
			catch (Exception) { return; }
		}
	}

	private async Task<(string Name, IPEndPoint Main)> DiscoverAsync(UdpClient udp)
	{
		while (true)
		{
			var datagram = await udp.ReceiveAsync(stop.Token);
			var from = new MemoryStream(datagram.Buffer);
			// A datagram shorter than the 4-byte tag plus 16 skipped bytes, or without the airD
			// tag, is skipped. One that passes but ends early throws and restarts discovery.
			if (datagram.Buffer.Length < 20 || Encoding.ASCII.GetString(await Frame.Bytes(from, 4)) != "airD") continue;
			await Frame.Bytes(from, 16);
			var name = await Frame.Text(from);
			var action = await Frame.Text(from);
			await Frame.Text(from); // software name
			await Frame.Text(from); // software version
			var port = await Frame.U16(from);
			// The address comes from the datagram's sender and the port from the message; other
			// actions are ignored.
			if (action == Frame.Howdy) return (name, new IPEndPoint(datagram.RemoteEndPoint.Address, port));
		}
	}

	/// <summary>
	/// Four paths for each of decks 1 to 4, sixteen subscriptions in all.
	/// </summary>
	private static readonly string[] Paths = [.. Enumerable.Range(1, 4).SelectMany(n => new[]
		{ $"/Engine/Deck{n}/Track/SongName", $"/Engine/Deck{n}/Track/ArtistName", $"/Engine/Deck{n}/Play", $"/Engine/Deck{n}/ExternalMixerVolume" })];

	private async Task FollowAsync(string name, IPEndPoint player)
	{
		using var main = new TcpClient();
		await main.ConnectAsync(player, stop.Token);
		var services = main.GetStream();
		// Opens with message type 2 and the token, then reads the replies until StateMap is
		// offered.
		await services.WriteAsync(new Frame().U32(2).Raw(token).ToArray(), stop.Token);
		var port = await StateMapPortAsync(services);
		// The player keeps talking on the main connection; it is read and let go.
		_ = services.CopyToAsync(Stream.Null, stop.Token);

		using var stateMap = new TcpClient();
		await stateMap.ConnectAsync(player.Address, port, stop.Token);
		var state = stateMap.GetStream();
		// The local port of the StateMap socket goes into its opening message.
		var local = ((IPEndPoint)stateMap.Client.LocalEndPoint!).Port;
		await state.WriteAsync(new Frame().U32(0).Raw(token).Text("StateMap").U16(local).ToArray(), stop.Token);
		foreach (var path in Paths)
			await state.WriteAsync(new Frame().Raw("smaa"u8).U32(Frame.Subscribe).Text(path).U32(0).Framed, stop.Token);
		// The name is published only after subscribing, so DenonReader reports missing until then.
		device = name;
		while (true)
		{
			// Each message is read whole by its length, so a skipped one leaves the stream at the
			// next message.
			var message = new MemoryStream(await Frame.Bytes(state, (int)await Frame.U32(state, stop.Token), stop.Token));
			// Only smaa messages with 0 after the tag are kept; they carry a path and then a JSON
			// text.
			if (Encoding.ASCII.GetString(await Frame.Bytes(message, 4)) != "smaa" || await Frame.U32(message) != 0) continue;
			var path = await Frame.Text(message);
			// Clone gives an element that stays usable apart from the parsed document.
			values[path] = JsonDocument.Parse(await Frame.Text(message)).RootElement.Clone();
		}
	}

	// Service announcements (0), references (1) and service requests (2) until StateMap is offered.
	private async Task<int> StateMapPortAsync(Stream services)
	{
		while (true)
		{
			switch (await Frame.U32(services, stop.Token))
			{
				case 0:
					await Frame.Bytes(services, 16, stop.Token);
					var service = await Frame.Text(services, stop.Token);
					var port = await Frame.U16(services, stop.Token);
					if (service == "StateMap") return port;
					break;
				case 1: await Frame.Bytes(services, 40, stop.Token); break;
				case 2: await Frame.Bytes(services, 16, stop.Token); break;
				// This throw ends the follow, and discovery starts again.
				default: throw new InvalidDataException("Not a StageLinQ message.");
			}
		}
	}

	public async ValueTask DisposeAsync()
	{
		// After cancelling, the loop's catch returns, so awaiting running ends once the current
		// socket call sees the token.
		await stop.CancelAsync();
		if (running is not null) await running;
	}
}

public sealed class DenonReader(StageLinQLink link) : IDeckReading, IAsyncDisposable
{
	public Task<DeckReading> ReadAsync(CancellationToken stop)
	{
		// The first read starts the link; later calls change nothing.
		link.Start();
		// Until a player is followed, the reading is missing.
		if (link.Device is not { } device) return Task.FromResult(new DeckReading(SourceState.missing, []));
		var decks = new List<DeckState>();
		for (var n = 1; n <= 4; n++)
		{
			// Decks without a song name are left out.
			if (Get(n, "Track/SongName", "string")?.GetString() is not { Length: > 0 } title) continue;
			var playing = Get(n, "Play", "state")?.GetBoolean() == true;
			// Until the mixer's volume is seen, playing is taken as heard.
			var volume = Get(n, "ExternalMixerVolume", "value")?.GetDouble();
			// Example: a playing deck at volume 0 is off air, and at 0.4 it is on air. A missing
			// artist becomes empty.
			decks.Add(new DeckState(n, title, Get(n, "Track/ArtistName", "string")?.GetString() ?? "", playing && (volume ?? 1) > 0));
		}
		return Task.FromResult(new DeckReading(SourceState.reading, decks, device));
	}

	private JsonElement? Get(int deck, string path, string name) =>
		link.Value($"/Engine/Deck{deck}/{path}") is { } value && value.TryGetProperty(name, out var part) ? part : null;

	/// <summary>
	/// Disposing the reader stops the link's loop too.
	/// </summary>
	public ValueTask DisposeAsync() => link.DisposeAsync();
}
