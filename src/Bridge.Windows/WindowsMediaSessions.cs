/*
 * Reads the system's current media sessions and turns each one whose app id passes the wanted
 * filter into a MediaSession with its title, artist, playing state and duration.
 */
using Bridge.Core;
using global::Windows.Media.Control;

namespace Bridge.Windows
{
    internal sealed class WindowsMediaSessions : IMediaSessions
    {
        private GlobalSystemMediaTransportControlsSessionManager? manager;

        public async Task<IReadOnlyList<MediaSession>> CurrentAsync(Func<string, bool> wanted)
        {
            // The session manager is requested once and reused on later calls.
            manager ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var sessions = new List<MediaSession>();
            foreach (var session in manager.GetSessions())
            {
                if (!wanted(session.SourceAppUserModelId)) continue;
                var media = await session.TryGetMediaPropertiesAsync();
                var timeline = session.GetTimelineProperties();
                // A length of zero or less, as when both times are 0, is passed as null.
                double seconds = (timeline.EndTime - timeline.StartTime).TotalSeconds;
                bool playing = session.GetPlaybackInfo().PlaybackStatus
                               == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                sessions.Add(new MediaSession(session.SourceAppUserModelId, media.Title,
                    media.Artist, playing, seconds > 0 ? seconds : null));
            }
            return sessions;
        }
    }
}
