/*
 * Checks GeminiTtsService and the cache warmup in AudioService against a fake proxy that records
 * each request body. A licensed text is sent once, with voice, speed, key and machine id, and then
 * served from the cache. No licence, a disabled setting or blank text must send nothing. A proxy
 * error and a closed port must give distinct outcomes, and warmup must send one request per
 * distinct text.
 */
using System.Text.Json;
using Evnoro.Models;
using Evnoro.Services;
using static Evnoro.Services.GeminiTtsService;

namespace Evnoro.Tests;

public class OnlineVoiceTests
{
    /// <summary>
    /// A short fake audio body that begins with the RIFF header tag, returned by the fake proxy and
    /// expected back byte for byte from the cache file.
    /// </summary>
    private static readonly byte[] Wave = { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 2, 3, 4 };

    private static GeminiTtsService Service(string endpoint, bool enabled = true)
    {
        var service = new GeminiTtsService();
        // Voice and speed are set to non-default values so the test can find them in the request
        // body.
        service.Configure(new TtsSettings { GeminiEndpoint = endpoint, GeminiVoice = "Leda", Speed = 1.25, UseGeminiWhenOnline = enabled });
        return service;
    }

    [Fact]
    public async Task LicensedTextIsGeneratedOnceThenServedFromTheCache()
    {
        TestData.WriteLicenseCache();
        using var proxy = new FakeServer(200, Wave);
        using var service = Service(proxy.Url + "api/tts");

        // The spaces around the first text are trimmed away, so both calls share one cache entry
        // and only the first reaches the proxy.
        var first = await service.TrySynthesizeWithResultAsync("  점심시간입니다. ");
        var second = await service.TrySynthesizeWithResultAsync("점심시간입니다.");

        Assert.Equal(GeminiTtsOutcome.Generated, first.Outcome);
        Assert.Equal(Wave, File.ReadAllBytes(first.CachePath!));
        Assert.Equal(GeminiTtsOutcome.CacheHit, second.Outcome);
        Assert.Equal(first.CachePath, second.CachePath);
        // Exactly one request arrived, and it carries the trimmed text.
        var request = JsonDocument.Parse(Assert.Single(proxy.Requests)).RootElement;
        Assert.Equal("점심시간입니다.", request.GetProperty("text").GetString());
        Assert.Equal("Leda", request.GetProperty("voiceName").GetString());
        Assert.Equal(1.25, request.GetProperty("speed").GetDouble());
        Assert.Equal("TEST-KEY-0001", request.GetProperty("licenseKey").GetString());
        Assert.Equal(LicenseService.GetMachineId(), request.GetProperty("hwId").GetString());
    }

    [Fact]
    public async Task NoRequestIsSentWithoutLicenceWhenDisabledOrForBlankText()
    {
        using var proxy = new FakeServer(200, Wave);
        // The licence cache is removed after the server starts and before the first call, so the
        // result is NoLicense.
        TestData.DeleteLicenseCache();
        using var service = Service(proxy.Url);
        Assert.Equal(GeminiTtsOutcome.NoLicense, (await service.TrySynthesizeWithResultAsync("라이선스 없음")).Outcome);

        TestData.WriteLicenseCache();
        using var disabled = Service(proxy.Url, enabled: false);
        Assert.Equal(GeminiTtsOutcome.Disabled, (await disabled.TrySynthesizeWithResultAsync("꺼짐")).Outcome);
        Assert.Equal(GeminiTtsOutcome.InvalidInput, (await service.TrySynthesizeWithResultAsync("   ")).Outcome);
        // None of the three refusals reached the proxy.
        Assert.Empty(proxy.Requests);
    }

    [Fact]
    public async Task ProxyFailuresAreToldApart()
    {
        TestData.WriteLicenseCache();
        // The proxy answers with status 500 and a text body, which must come back in Detail with
        // no cache file.
        using var failing = new FakeServer(500, "quota exceeded"u8.ToArray());
        using var service = Service(failing.Url);
        var error = await service.TrySynthesizeWithResultAsync("오류");
        Assert.Equal(GeminiTtsOutcome.ProxyError, error.Outcome);
        Assert.Contains("quota exceeded", error.Detail);
        Assert.Null(error.CachePath);

        // Nothing listens on this port, so the call fails to connect and reports Offline rather
        // than ProxyError.
        using var closed = Service($"http://127.0.0.1:{FakeServer.ClosedPort()}/api/tts");
        Assert.Equal(GeminiTtsOutcome.Offline, (await closed.TrySynthesizeWithResultAsync("오프라인")).Outcome);
    }

    [Fact]
    public async Task WarmupSendsOneRequestPerText()
    {
        TestData.WriteLicenseCache();
        using var proxy = new FakeServer(200, Wave);
        using var audio = new AudioService();
        audio.ApplySettings(new AppSettings { Tts = { GeminiEndpoint = proxy.Url } });

        // After trimming, the five inputs hold only two distinct non-blank texts, the two forms of
        // the first one and the second; the empty string and the repeats send nothing more.
        await audio.WarmupTtsCacheAsync(new[] { "1교시", " 1교시 ", "", "점심", "1교시" });

        Assert.Equal(2, proxy.Requests.Count);
    }
}
