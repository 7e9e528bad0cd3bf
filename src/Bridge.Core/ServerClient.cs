/*
 * Wraps the bridge's calls to its server. Each call builds a request to a path under the server
 * address, adds the paired key as a bearer token and the agent text, and sends it through
 * Api.SendAsync with the cancellation token given at construction.
 */
using System.Net.Http.Json;

namespace Bridge.Core;

public sealed record GigState(bool Live, string? Title, string? Line, Uri? Url, Uri? Screen);

public sealed record PlayReply(bool Shown, string? Refusal);

// The bridge's side of the Playlist Tools API, for one paired key.
public sealed class ServerClient(Uri server, string key, Source source, ITransport transport, string agent, CancellationToken stop)
{
	/// <summary>
	/// A reply that can't be read is treated as no live gig.
	/// </summary>
	public async Task<GigState> GigAsync() =>
		await Send<GigState>(HttpMethod.Get, "api/bridge/gig") ?? new GigState(false, null, null, null, null);

	/// <summary>
	/// The source is sent by its enum name. Unlike GigAsync, an unreadable reply throws.
	/// </summary>
	public async Task<PlayReply> SendAsync(PlayEvent play) =>
		await Send<PlayReply>(HttpMethod.Post, "api/bridge/plays",
			new { play.Id, play.Title, play.Artist, play.PlayedAt, play.Deck, source = source.ToString() })
		?? throw ServerException.Refused("The server’s answer couldn’t be read.");

	/// <summary>
	/// Ids are escaped before they go into the path.
	/// </summary>
	public Task HideAsync(string id) => Send<object>(HttpMethod.Post, $"api/bridge/plays/{Uri.EscapeDataString(id)}/hide");

	public Task TakeBackAsync(string id) => Send<object>(HttpMethod.Delete, $"api/bridge/plays/{Uri.EscapeDataString(id)}");

	public Task EndGigAsync() => Send<object>(HttpMethod.Post, "api/bridge/gig/end");

	private async Task<T?> Send<T>(HttpMethod method, string path, object? body = null)
	{
		using var request = new HttpRequestMessage(method, Api.Url(server, path))
		{
			Content = body is null ? null : JsonContent.Create(body),
		};
		request.Headers.Authorization = new("Bearer", key);
		request.Headers.UserAgent.ParseAdd(agent);
		return await Api.SendAsync<T>(transport, request, stop);
	}
}
