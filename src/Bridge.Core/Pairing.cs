/*
 * Turns typed or linked pairing codes into one eight-character form, trades a code for a key at
 * the server, and turns failures into messages for the user. PairingQuestion lets only one pairing
 * prompt be open at a time. The remaining helpers build page addresses on the server and the user
 * agent text.
 */
using System.Net.Http.Json;

namespace Bridge.Core;

public sealed record Paired(string Key, string Summary);

public static class Pairing
{
	// Typed as shown (K7M2 QDXY or K7M2-QDXY) or as sent in a link.
	public static string? Code(string? text)
	{
		// Example: "k7m2 qdxy" and "K7M2-QDXY" both become "K7M2QDXY". Anything that isn't then
		// eight ASCII letters or digits gives null, and so does null input.
		var code = string.Concat((text ?? "").Where(c => c is not (' ' or '-'))).ToUpperInvariant();
		return code.Length == 8 && code.All(char.IsAsciiLetterOrDigit) ? code : null;
	}

	// playlisttools-bridge://pair?code=K7M2QDXY
	public static string? CodeIn(string? link) =>
		Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == "playlisttools-bridge" && uri.Host == "pair"
			? Code(uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
				.Where(p => p.Length == 2 && p[0] == "code").Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault())
			: null;

	public static async Task<Paired> PairAsync(string code, Uri server, ITransport transport)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, Api.Url(server, "api/bridge/pair"))
		{
			Content = JsonContent.Create(new { code }),
		};
		var reply = await Api.SendAsync<Paired>(transport, request, CancellationToken.None);
		// A reply without a key counts as a refusal; a missing summary becomes empty.
		return reply is { Key.Length: > 0 } ? reply with { Summary = reply.Summary ?? "" }
			: throw ServerException.Refused("The server’s answer couldn’t be read.");
	}

	/// <summary>
	/// Server errors keep their own message; network failures get one fixed sentence.
	/// </summary>
	public static string Message(Exception error) => error switch
	{
		ServerException => error.Message,
		HttpRequestException or TaskCanceledException or TimeoutException =>
			"Playlist Tools couldn’t be reached. Check the internet connection and try again.",
		_ => $"Pairing didn’t work: {error.Message}",
	};

	// Only web pages get opened, whatever a server hands over.
	public static Uri? SafeLink(Uri? link) =>
		link is { IsAbsoluteUri: true } && (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp) ? link : null;
}

// One pairing question at a time, however many links arrive.
public sealed class PairingQuestion
{
	private int open;

	/// <summary>
	/// Only the caller that finds it at 0 gets true; every other caller gets false until Done
	/// resets it.
	/// </summary>
	public bool TryAsk() => Interlocked.Exchange(ref open, 1) == 0;
	public void Done() => Volatile.Write(ref open, 0);
}

public static class ServerPages
{
	public static Uri? Guide(string server) => At(server, "guide/bridge");
	public static Uri? Gigs(string server) => At(server, "gigs");

	/// <summary>
	/// A server text that isn't an absolute address gives null.
	/// </summary>
	private static Uri? At(string server, string path) =>
		Uri.TryCreate(server, UriKind.Absolute, out var uri) ? Api.Url(uri, path) : null;
}

public static class BridgeAgent
{
	/// <summary>
	/// A null version is written as 0.
	/// </summary>
	public static string UserAgent(string? version) => $"PlaylistToolsBridge/{version ?? "0"}";
}
