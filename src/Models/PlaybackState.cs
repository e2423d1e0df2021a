/*
 * Overall playback status, which PlaybackManager reports through its StateChanged event.
 */
namespace Evnoro.Models;

public enum PlaybackState
{
    Idle,
    PlayingBgm,
    PausedForScheduledEvent,
    PlayingScheduledEvent,
    Stopped,
    Error
}
