using Bridge.Core;

namespace Bridge.Windows;

public static class Words
{
	public static string SetupIntro =>
		"Sends the songs you play to your live gig in Playlist Tools, so dancers see them on their phones.";
}
