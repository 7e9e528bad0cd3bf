using System.Net;
using System.Text.Json;

namespace Bridge.Core;

// Every HTTP call goes through one of these, so tests and stand-ins can answer instead.
public interface ITransport
{
	Task<(HttpStatusCode Status, string Body)> SendAsync(HttpRequestMessage request, CancellationToken stop);
}

public sealed class HttpClientTransport(int maxBytes) : ITransport, IDisposable
{
	// Buffering the reply is what enforces maxBytes: a larger one throws.
	private readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = maxBytes };

	public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpRequestMessage request, CancellationToken stop)
	{
		using var reply = await client.SendAsync(request, stop);
		return (reply.StatusCode, await reply.Content.ReadAsStringAsync(stop));
	}

	public void Dispose() => client.Dispose();
}

public sealed class ServerException(string message, HttpStatusCode? status = null) : Exception(message)
{
	public HttpStatusCode? Status { get; } = status;

	public static ServerException Refused(string message) => new(message);
}

internal static class Api
{
	public static Uri Url(Uri server, string path) => new(server.AbsoluteUri.TrimEnd('/') + "/" + path);

	// A refusal carries the server's own words when it sent any.
	public static async Task<T?> SendAsync<T>(ITransport transport, HttpRequestMessage request, CancellationToken stop)
	{
		var (status, body) = await transport.SendAsync(request, stop);
		if ((int)status >= 400)
			throw new ServerException(Read<Refusal>(body)?.Error ?? $"The server said no ({(int)status}).", status);
		return Read<T>(body);
	}

	// For a program on this computer: no answer and a refusal both mean it isn't there to read.
	public static async Task<string?> GetAsync(ITransport transport, HttpRequestMessage request, CancellationToken stop)
	{
		using (request)
		{
			try { return await transport.SendAsync(request, stop) is (HttpStatusCode.OK, var body) ? body : null; }
			catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return null; }
		}
	}

	private static T? Read<T>(string body)
	{
		if (string.IsNullOrWhiteSpace(body)) return default;
		try { return JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web); }
		catch (JsonException) { return default; }
	}

	private sealed record Refusal(string? Error);
}
