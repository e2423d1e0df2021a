/*
 * Speech synthesis settings: engine choice, remote endpoint, voice name, and a speed multiplier
 * that defaults to 1.0.
 */
namespace Evnoro.Models;

public class TtsSettings
{
    public bool UseGeminiWhenOnline { get; set; } = true;
    public string Engine { get; set; } = "GeminiProxy";
    public string GeminiEndpoint { get; set; } = "https://tts-proxy.example/api/tts";
    public string GeminiVoice { get; set; } = "Kore";
    
    // 음성 속도 조절 (기본값 1.0)
    public double Speed { get; set; } = 1.0;
}
