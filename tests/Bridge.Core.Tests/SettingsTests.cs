/*
 * BridgeSettings round-trip through SettingsFile with a fake credential store. The test checks
 * that the key and the VDJ password never reach the JSON text, and that a missing or malformed
 * file loads as defaults. The rest pins SettingsRules: out-of-range edits are reverted, a new
 * server drops the key, servers are compared, count choices are built, and IsComplete is checked.
 */
using Bridge.Core;

namespace Bridge.Core.Tests;

public class SettingsTests : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	/// <summary>
	/// The "sub" directory does not exist at first, so Save must create the parent folder itself.
	/// </summary>
	private string File => Path.Combine(folder, "sub", "settings.json");

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void Settings_come_back_as_saved_with_the_secrets_kept_apart()
	{
		var items = new FakeCredentials();
		var saved = new BridgeSettings
		{
			Key = "secret-key", PairedAs = "Salsa Night", CountAfter = 45, StartWithWindows = true, VdjPort = 8080,
			VdjPassword = "vdj-pass", Decks = 4, Source = Source.Mixxx, Advanced = true, ServerUrl = "http://127.0.0.1:5000", Sharing = false,
		};

		SettingsFile.Save(saved, File, items);
		// Saving twice into the same store must load as the second save, with the secrets still
		// read back from the store.
		SettingsFile.Save(saved with { PairedAs = "Again" }, File, items);

		Assert.Equal(saved with { PairedAs = "Again" }, SettingsFile.Load(File, items));
		var text = System.IO.File.ReadAllText(File);
		Assert.DoesNotContain("secret-key", text);
		Assert.DoesNotContain("vdj-pass", text);
		Assert.Equal("secret-key", items.Items.Values.First());
	}

	[Fact]
	public void A_missing_or_broken_file_gives_defaults()
	{
		Assert.Equal(new BridgeSettings(), SettingsFile.Load(File, new FakeCredentials()));
		Directory.CreateDirectory(Path.GetDirectoryName(File)!);
		System.IO.File.WriteAllText(File, "{ not json");
		Assert.Equal(new BridgeSettings(), SettingsFile.Load(File, new FakeCredentials()));
	}

	[Fact]
	public void A_refused_credential_write_is_said()
	{
		Assert.Throws<SecretsException>(() => SettingsFile.Save(new BridgeSettings { Key = "k" }, File, new FakeCredentials(CredentialResult.Failed)));
		// Passing the folder itself as the file path makes the write fail, and that failure must
		// surface as SettingsNotSavedException.
		Assert.Throws<SettingsNotSavedException>(() => SettingsFile.Save(new BridgeSettings(), folder, new FakeCredentials()));
	}

	[Fact]
	public void Changes_out_of_range_keep_the_old_value()
	{
		var old = new BridgeSettings();
		// Port 70000 is above 65535, and 9 decks and a count of 0 are also rejected, so each field
		// keeps its old value.
		var next = SettingsRules.Changed(old, old with { VdjPort = 70000, Decks = 9, CountAfter = 0 });
		Assert.Equal(old, next);
	}

	[Fact]
	public void A_new_server_drops_the_old_key_unless_the_change_brings_one()
	{
		var old = new BridgeSettings { Key = "k", PairedAs = "Gig", Advanced = true, ServerUrl = "https://a.example" };
		// Upper-case scheme and host and a trailing slash still mean the same server, so the key
		// stays at 220; a key that comes with the change wins at 221.
		Assert.Equal("", SettingsRules.Changed(old, old with { ServerUrl = "https://b.example" }).Key);
		Assert.Equal("k", SettingsRules.Changed(old, old with { ServerUrl = "HTTPS://A.example/" }).Key);
		Assert.Equal("new", SettingsRules.Changed(old, old with { ServerUrl = "https://b.example", Key = "new" }).Key);
	}

	[Theory]
	[InlineData("https://a.example/pt/", "HTTPS://A.EXAMPLE/pt", true)]
	[InlineData("https://a.example", "https://a.example:443", true)]
	[InlineData("https://a.example", "http://a.example", false)]
	[InlineData("https://a.example:8443", "https://a.example", false)]
	[InlineData("https://a.example/one", "https://a.example/two", false)]
	public void Servers_compare_by_scheme_host_port_and_path(string a, string b, bool same) =>
		Assert.Equal(same, SettingsRules.SameServer(a, b));

	[Fact]
	public void Count_choices_add_the_current_value_in_order()
	{
		// 30 and 60 are already standard choices, so the same list instance comes back; 40 is
		// inserted in sorted order.
		Assert.Same(SettingsRules.CountChoices(30), SettingsRules.CountChoices(60));
		Assert.Equal([15, 30, 40, 45, 60, 90, 120], SettingsRules.CountChoices(40));
	}

	[Fact]
	public void Setup_is_complete_with_a_key_a_server_and_for_VirtualDJ_a_password()
	{
		// The default source needs VdjPassword, Mixxx does not, and with Advanced on, an
		// unparseable ServerUrl leaves setup incomplete.
		Assert.False(new BridgeSettings { Key = "k" }.IsComplete);
		Assert.True(new BridgeSettings { Key = "k", VdjPassword = "p" }.IsComplete);
		Assert.True(new BridgeSettings { Key = "k", Source = Source.Mixxx }.IsComplete);
		Assert.False(new BridgeSettings { Key = "k", Source = Source.Mixxx, Advanced = true, ServerUrl = "not a server" }.IsComplete);
	}
}
