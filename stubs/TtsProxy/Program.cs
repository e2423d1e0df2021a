// Stand-in for the online voice's TTS proxy, which can't be had here. It takes the request that
// GeminiTtsService posts and speaks the text in Korean with espeak-ng; it checks no licence and stores nothing.
using System.ComponentModel;
using System.Diagnostics;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/tts", async (TtsRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Text))
        return Results.Text("text is empty", statusCode: 400);

    var speed = request.Speed > 0 ? request.Speed : 1.0;
    var start = new ProcessStartInfo("espeak-ng")
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true
    };
    foreach (var argument in new[] { "-v", "ko", "-s", ((int)Math.Round(175 * speed)).ToString(), "--stdout", request.Text })
        start.ArgumentList.Add(argument);

    try
    {
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        using var wav = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(wav);
        await process.WaitForExitAsync();

        if (process.ExitCode != 0 || wav.Length == 0)
            return Results.Text($"espeak-ng failed: {await error}", statusCode: 500);
        return Results.File(wav.ToArray(), "audio/wav");
    }
    catch (Win32Exception ex)
    {
        return Results.Text($"espeak-ng failed: {ex.Message}", statusCode: 500);
    }
});

app.Run();

record TtsRequest(string? Text, double Speed);
