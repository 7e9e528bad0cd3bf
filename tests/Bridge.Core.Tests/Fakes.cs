/*
 * FakeTransport lets a test script every HTTP reply and records each request as a single line, and
 * FakeCredentials keeps credentials in a dictionary in place of a credential store.
 */
using System.Net;
using Bridge.Core;

namespace Bridge.Core.Tests;

// Answers each request with what the test's function says, and keeps what was sent.
internal sealed class FakeTransport(Func<HttpRequestMessage, string, (HttpStatusCode, string)> answer) : ITransport
{
	public List<string> Sent { get; } = [];

	public async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpRequestMessage request, CancellationToken stop)
	{
		var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(stop);
		// Trim drops the trailing space of a request with no body, so a hide call's line ends with
		// its path.
		Sent.Add($"{request.Method} {request.RequestUri} {body}".Trim());
		return answer(request, body);
	}
}

internal sealed class FakeCredentials(CredentialResult refuse = CredentialResult.Saved) : ICredentialItems
{
	public Dictionary<string, string> Items { get; } = [];

	public string? Read(string account) => Items.GetValueOrDefault(account);
	/// <summary>
	/// Any refuse value other than Saved makes every Add return it and store nothing; otherwise Add
	/// never overwrites, giving Exists for an account already held.
	/// </summary>
	public CredentialResult Add(string account, string value) =>
		refuse != CredentialResult.Saved ? refuse : Items.TryAdd(account, value) ? CredentialResult.Saved : CredentialResult.Exists;
	public CredentialResult Update(string account, string value) { Items[account] = value; return CredentialResult.Saved; }
	public CredentialResult Delete(string account) => Items.Remove(account) ? CredentialResult.Saved : CredentialResult.Missing;
}
