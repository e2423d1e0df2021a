/*
 * Why playback is paused; only an event pause is undone automatically after the event.
 */
namespace Evnoro.Models;

public enum PauseReason
{
    None,
    UserPaused,
    SystemPausedForEvent,
    ErrorStopped
}
