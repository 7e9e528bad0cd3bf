/*
 * Holds the bridge's settings, the rules that correct edited values, and their storage, split
 * between a JSON file and a credential store. Key and VdjPassword are left out of the file and
 * read back from the store on load. Save writes the file first and then each secret, deleting a
 * stored entry whose value is empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Core;

// VirtualDJ first: it is the default.
public enum Source { Vdj, Mixxx, WhatsNowPlaying, Djay, Denon, Spotify }

public sealed record BridgeSettings
{
	public const string DefaultServer = "https://service.example";

	// The key and the VirtualDJ password live in the credential store, never in the file.
	[JsonIgnore] public string Key { get; init; } = "";
	public string PairedAs { get; init; } = "";
	public int CountAfter { get; init; } = 30;
	public bool StartWithWindows { get; init; }
	public int VdjPort { get; init; } = 80;
	[JsonIgnore] public string VdjPassword { get; init; } = "";
	public int Decks { get; init; } = 2;
	public Source Source { get; init; }
	public bool Advanced { get; init; }
	public string ServerUrl { get; init; } = DefaultServer;
	public bool Sharing { get; init; } = true;

	/// <summary>
	/// Without Advanced, the ServerUrl in the file is kept but ignored.
	/// </summary>
	[JsonIgnore] public string Server => Advanced ? ServerUrl : DefaultServer;

	// VirtualDJ's Network Control asks for a password, so it is part of being set up.
	[JsonIgnore] public bool IsComplete => Key.Length > 0 && Uri.TryCreate(Server, UriKind.Absolute, out _)
		&& (Source != Source.Vdj || VdjPassword.Length > 0);
}

public static class SettingsRules
{
	public static IReadOnlyList<int> DeckChoices { get; } = [2, 3, 4];
	/// <summary>
	/// CountChoices puts a current value missing from this list into order: 20 gives 15, 20, 30,
	/// 45, 60, 90, 120.
	/// </summary>
	private static readonly IReadOnlyList<int> Counts = [15, 30, 45, 60, 90, 120];

	// The same list each time, so a window can tell nothing changed.
	public static IReadOnlyList<int> CountChoices(int current) =>
		Counts.Contains(current) ? Counts : [.. Counts.Append(current).Order()];

	/// <summary>
	/// Example: moving to another server with the same key clears Key and PairedAs, while a new key
	/// entered along with the new server is kept.
	/// </summary>
	public static BridgeSettings Changed(BridgeSettings old, BridgeSettings next)
	{
		// An out-of-range port, deck count or count time falls back to the old value; port 0, for
		// example, keeps the previous port.
		next = next with
		{
			VdjPort = next.VdjPort is >= 1 and <= 65535 ? next.VdjPort : old.VdjPort,
			Decks = DeckChoices.Contains(next.Decks) ? next.Decks : old.Decks,
			CountAfter = next.CountAfter is >= 1 and <= 3600 ? next.CountAfter : old.CountAfter,
		};
		// A key is good on just the server that issued it.
		return SameServer(old.Server, next.Server) || next.Key != old.Key ? next : next with { Key = "", PairedAs = "" };
	}

	/// <summary>
	/// Absolute addresses are compared on scheme, host, port and path without a trailing slash,
	/// ignoring case, so an address with a trailing slash and a capitalised host matches the same
	/// address without either. Anything else compares as trimmed text, ignoring case.
	/// </summary>
	public static bool SameServer(string a, string b) =>
		Uri.TryCreate(a, UriKind.Absolute, out var x) && Uri.TryCreate(b, UriKind.Absolute, out var y)
			? Compared(x) == Compared(y)
			: string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

	private static string Compared(Uri uri) =>
		$"{uri.Scheme}://{uri.Host}:{uri.Port}{uri.AbsolutePath.TrimEnd('/')}".ToLowerInvariant();
}

public enum CredentialResult { Saved, Exists, Missing, Failed }

public interface ICredentialItems
{
	string? Read(string account);
	CredentialResult Add(string account, string value);
	CredentialResult Update(string account, string value);
	CredentialResult Delete(string account);
}

public sealed class SettingsNotSavedException(Exception inner) : Exception("The settings could not be saved.", inner);

public sealed class SecretsException(string account) : Exception($"The {account} could not be kept in the credential store.");

public static class SettingsFile
{
	private const string KeyAccount = "key", PasswordAccount = "vdj-password";
	/// <summary>
	/// Enums are written by name, and the file is indented.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

	// A missing or unreadable file is a first run, not a failure.
	public static BridgeSettings Load(string path, ICredentialItems items)
	{
		BridgeSettings settings;
		// A file holding only JSON null also gives the defaults.
		try { settings = JsonSerializer.Deserialize<BridgeSettings>(File.ReadAllText(path), Json) ?? new(); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { settings = new(); }
		// A credential that isn't in the store reads as empty, which leaves IsComplete false.
		return settings with { Key = items.Read(KeyAccount) ?? "", VdjPassword = items.Read(PasswordAccount) ?? "" };
	}

	/// <summary>
	/// Only file errors are wrapped. A credential failure throws SecretsException after the file
	/// has already been written.
	/// </summary>
	public static void Save(BridgeSettings settings, string path, ICredentialItems items)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			File.WriteAllText(path, JsonSerializer.Serialize(settings, Json));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new SettingsNotSavedException(error); }
		Keep(items, KeyAccount, settings.Key);
		Keep(items, PasswordAccount, settings.VdjPassword);
	}

	private static void Keep(ICredentialItems items, string account, string value)
	{
		// An empty value deletes the entry. Delete reporting Missing is accepted, since only
		// Failed throws.
		var result = value.Length == 0 ? items.Delete(account) : items.Add(account, value);
		// When Add reports Exists, the stored value is replaced through Update.
		if (result == CredentialResult.Exists) result = items.Update(account, value);
		if (result == CredentialResult.Failed) throw new SecretsException(account);
	}
}
