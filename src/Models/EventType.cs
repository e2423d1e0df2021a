/*
 * Which parts a scheduled broadcast plays (chime, audio file, speech) and in what order.
 */
namespace Evnoro.Models;

public enum EventType
{
    ChimeOnly,
    TtsOnly,
    ChimeThenTts,
    AudioOnly,
    AudioThenTts,
    ChimeThenAudioThenTts
}
