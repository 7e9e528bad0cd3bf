// Stands in for a Denon DJ player on StageLinQ: announces itself each second to 127.0.0.1 only,
// offers a StateMap service on its main connection, and sends its subscribers each deck's title,
// artist, play state and mixer volume from the decks file, each second when they change.
// No audio and no other service.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Core;

/// <summary>
/// Announces a device name and software version fixed in the code, where a real Denon player
/// reports its own name and version.
/// </summary>
internal static class DenonStandIn
{
	public static async Task RunAsync(string[] args)
	{
		var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
		var decks = settings["decks"] ?? "decks.json";
		var announceTo = new IPEndPoint(IPAddress.Loopback, int.Parse(settings["announce-port"] ?? "51337"));
		var token = Guid.NewGuid().ToByteArray();
		var stateMap = Listen(stream => Serve(stream, decks));
		var main = Listen(async stream =>
		{
			await Frame.Bytes(stream, 20); // the bridge asks for the services
			await stream.WriteAsync(new Frame().U32(0).Raw(token).Text("StateMap").U16(Port(stateMap)).ToArray());
			await stream.CopyToAsync(Stream.Null);
		});
		var howdy = new Frame().Raw("airD"u8).Raw(token).Text("Stand-in Prime").Text(Frame.Howdy)
			.Text("JP11").Text("4.0.0").U16(Port(main)).ToArray();
		using var udp = new UdpClient();
		Console.WriteLine($"Announcing to {announceTo}; decks from {decks}");
		while (true)
		{
			await udp.SendAsync(howdy, announceTo);
			await Task.Delay(1000);
		}
	}

	private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

	private static TcpListener Listen(Func<Stream, Task> serve)
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		_ = Task.Run(async () =>
		{
			while (true)
			{
				var client = await listener.AcceptTcpClientAsync();
				_ = Task.Run(async () =>
				{
					using (client)
						try { await serve(client.GetStream()); }
						catch (Exception error) when (error is IOException or SocketException) { }
				});
			}
		});
		return listener;
	}

	private static async Task Serve(Stream stream, string decks)
	{
		await Frame.U32(stream);
		await Frame.Bytes(stream, 16);
		Console.WriteLine($"{await Frame.Text(stream)} from port {await Frame.U16(stream)}");
		var paths = new List<string>();
		var asking = Task.Run(async () =>
		{
			while (true)
			{
				var message = new MemoryStream(await Frame.Bytes(stream, (int)await Frame.U32(stream)));
				await Frame.Bytes(message, 4);
				if (await Frame.U32(message) != Frame.Subscribe) continue;
				var path = await Frame.Text(message);
				lock (paths) paths.Add(path);
			}
		});
		var sent = new Dictionary<string, string>();
		while (!asking.IsCompleted)
		{
			var lines = DeckLine.Read(decks);
			foreach (var path in Snapshot())
			{
				var json = Value(path, lines);
				if (sent.GetValueOrDefault(path) == json) continue;
				sent[path] = json;
				await stream.WriteAsync(new Frame().Raw("smaa"u8).U32(0).Text(path).Text(json).Framed);
			}
			await Task.Delay(1000);
		}
		string[] Snapshot() { lock (paths) return [.. paths]; }
	}

	private static string Value(string path, IReadOnlyList<DeckLine> decks)
	{
		var asked = Regex.Match(path, @"^/Engine/Deck(\d+)/(.+)$");
		var deck = decks.FirstOrDefault(d => asked.Success && d.Deck == int.Parse(asked.Groups[1].Value));
		return JsonSerializer.Serialize<object>(asked.Groups[2].Value switch
		{
			"Track/SongName" => new { @string = deck?.Title ?? "", type = 8 },
			"Track/ArtistName" => new { @string = deck?.Artist ?? "", type = 8 },
			"Play" => new { state = deck?.Playing == true, type = 1 },
			_ => new { value = deck?.OnAir == true ? 1.0 : 0.0, type = 0 },
		});
	}
}
