/*
 * Pairing goes through a fake transport whose handler accepts the code once and then answers 404
 * with an error body. The test checks that this error comes back as a ServerException whose text
 * Pairing.Message returns, and that a refused connection maps to a "couldn’t be reached" message.
 * The theory tests pin how typed codes and pairing links are reduced to eight upper-case
 * characters, and SafeLink lets web URIs through.
 */
using System.Net;
using Bridge.Core;

namespace Bridge.Core.Tests;

public class PairingTests
{
	[Fact]
	public async Task A_code_pairs_once_and_then_reads_as_a_sentence()
	{
		// The handler captures this flag, so it lasts across both PairAsync calls and makes the
		// second call with the same code get the 404 reply.
		var used = false;
		var server = new FakeTransport((request, body) =>
		{
			// The body must contain the code as a quoted JSON string, so PairAsync has to send it
			// already in its final form.
			if (!body.Contains("\"K7M2QDXY\"") || used) return (HttpStatusCode.NotFound, """{"error":"That code was used already."}""");
			used = true;
			return (HttpStatusCode.OK, """{"key":"abc","summary":"Salsa Night"}""");
		});

		var paired = await Pairing.PairAsync("K7M2QDXY", new Uri("http://127.0.0.1:5000/pt"), server);
		var again = await Assert.ThrowsAsync<ServerException>(() => Pairing.PairAsync("K7M2QDXY", new Uri("http://127.0.0.1:5000/pt"), server));

		Assert.Equal(new Paired("abc", "Salsa Night"), paired);
		// Sent records the method and full URL; the "/pt" path of the base URI stays and
		// "api/bridge/pair" follows it.
		Assert.StartsWith("POST http://127.0.0.1:5000/pt/api/bridge/pair", server.Sent[0]);
		Assert.Equal("That code was used already.", Pairing.Message(again));
		Assert.Contains("couldn’t be reached", Pairing.Message(new HttpRequestException("refused")));
	}

	/// <summary>
	/// Spaces and hyphens are dropped and letters upper-cased; seven characters, or a character
	/// that is not a letter or digit, give null.
	/// </summary>
	[Theory]
	[InlineData("k7m2 qdxy", "K7M2QDXY")]
	[InlineData("K7M2-QDXY", "K7M2QDXY")]
	[InlineData("K7M2QDX", null)]
	[InlineData("K7M2QDX!", null)]
	public void Codes_are_read_as_typed(string typed, string? code) => Assert.Equal(code, Pairing.Code(typed));

	/// <summary>
	/// Only the "pair" host under that scheme counts; the code parameter may sit anywhere in the
	/// query and is normalised like a typed code.
	/// </summary>
	[Theory]
	[InlineData("playlisttools-bridge://pair?code=K7M2QDXY", "K7M2QDXY")]
	[InlineData("playlisttools-bridge://pair?from=web&code=k7m2-qdxy", "K7M2QDXY")]
	[InlineData("playlisttools-bridge://other?code=K7M2QDXY", null)]
	[InlineData("https://pair?code=K7M2QDXY", null)]
	[InlineData("show", null)]
	public void Codes_come_from_pairing_links_only(string link, string? code) => Assert.Equal(code, Pairing.CodeIn(link));

	[Fact]
	public void Only_web_links_are_opened()
	{
		Assert.NotNull(Pairing.SafeLink(new Uri("https://example.com/gigs/1")));
		Assert.Null(Pairing.SafeLink(new Uri("file:///C:/Windows/System32/calc.exe")));
		Assert.Null(Pairing.SafeLink(null));
	}
}
