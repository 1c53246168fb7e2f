using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxveLix.Speech;

/// <summary>Speech-to-text in the cloud: ElevenLabs Scribe and Azure AI Speech.</summary>
static class Cloud
{
    /// <summary>One stretch of one voice, as the service gives it.</summary>
    public sealed record Piece(double Start, double End, int Speaker, string Language, string Text, float Confidence);

    // A word this long after the last one starts a new piece.
    private const double Pause = 1.0;

    // One fast transcription or Scribe call can take minutes on a long meeting; only the token stops it.
    private static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The engine's name, as the Word report prints it; the local engine is Whisper.</summary>
    public static string Name(SpeechEngine engine) => engine switch
    {
        SpeechEngine.ElevenLabs => "ElevenLabs Scribe",
        SpeechEngine.Azure => "Azure AI Speech",
        _ => "Whisper",
    };

    /// <summary>Sends the whole track as a 16 kHz mono WAV and returns the service's pieces, speakers numbered
    /// as the service numbers them. <paramref name="speakers"/> 0 = let the service work out how many.</summary>
    public static async Task<List<Piece>> TranscribeAsync(SpeechEngine engine, float[] samples, string languages, int speakers,
                                                    IProgress<double>? progress, CancellationToken ct)
    {
        var s = Settings.Current;
        var key = Secret.Open(engine == SpeechEngine.ElevenLabs ? s.ElevenLabsKey : s.AzureKey)
            ?? throw new UserException(L.F("ใส่ API key ของ {0} ในหน้าตั้งค่าก่อน", Name(engine)));

        var audio = new ByteArrayContent(Audio.Wav(samples));
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var form = new MultipartFormDataContent();
        using var request = new HttpRequestMessage { Method = HttpMethod.Post, Content = form };
        if (engine == SpeechEngine.ElevenLabs)
        {
            // https://elevenlabs.io/docs/api-reference/speech-to-text/convert
            request.RequestUri = new Uri("https://api.elevenlabs.io/v1/speech-to-text");
            request.Headers.Add("xi-api-key", key);
            form.Add(new StringContent("scribe_v2"), "model_id");
            form.Add(audio, "file", "audio.wav");
            form.Add(new StringContent("true"), "diarize");
            form.Add(new StringContent("word"), "timestamps_granularity");
            form.Add(new StringContent("false"), "tag_audio_events");
            if (languages != "auto") form.Add(new StringContent(languages), "language_code");
            // Scribe tells up to 32 voices apart.
            if (speakers > 0) form.Add(new StringContent(Math.Min(speakers, 32).ToString()), "num_speakers");
        }
        else
        {
            // https://learn.microsoft.com/azure/ai-services/speech-service/fast-transcription-create
            var region = s.AzureRegion.Trim();
            var endpoint = region.Contains("://") ? region.TrimEnd('/') : $"https://{region}.api.cognitive.microsoft.com";
            request.RequestUri = new Uri(endpoint + "/speechtotext/transcriptions:transcribe?api-version=2024-11-15");
            request.Headers.Add("Ocp-Apim-Subscription-Key", key);
            // "auto" lets the service pick between Thai and English phrase by phrase.
            var definition = new JsonObject
            {
                ["locales"] = JsonSerializer.SerializeToNode(Locales(languages)),
                ["diarization"] = new JsonObject { ["enabled"] = true },
            };
            // maxSpeakers must lie between 2 and 35.
            if (speakers > 1) definition["diarization"]!["maxSpeakers"] = Math.Min(speakers, 35);
            form.Add(audio, "audio", "audio.wav");
            form.Add(new StringContent(definition.ToJsonString()), "definition");
        }

        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UserException(L.F("{0} ไม่รับ API key นี้ — ตรวจ key ในหน้าตั้งค่า", Name(engine)));
        if (!response.IsSuccessStatusCode)
            throw new UserException(L.F("{0} ตอบกลับข้อผิดพลาด {1}: {2}", Name(engine), (int)response.StatusCode, Reason(body)));
        progress?.Report(1);
        var answer = JsonNode.Parse(body)!;
        return engine == SpeechEngine.ElevenLabs ? Scribe(answer) : Phrases(answer);
    }

    private static string[] Locales(string languages) => languages switch
    {
        "th" => ["th-TH"],
        "en" => ["en-US"],
        _ => ["th-TH", "en-US"],
    };

    /// <summary>Azure's phrases, each already one voice: offsets in milliseconds, the locale ("th-TH") cut to its language.</summary>
    private static List<Piece> Phrases(JsonNode answer) =>
    [
        .. answer["phrases"]!.AsArray().Select(p =>
        {
            var start = p!["offsetMilliseconds"]!.GetValue<double>() / 1000;
            var text = p["text"]!.GetValue<string>();
            return new Piece(start, start + p["durationMilliseconds"]!.GetValue<double>() / 1000,
                p["speaker"]?.GetValue<int>() ?? 0,
                p["locale"]?.GetValue<string>() is { Length: >= 2 } locale ? locale[..2] : Language(text),
                text, p["confidence"]?.GetValue<float>() ?? 1);
        }),
    ];

    /// <summary>Scribe's words grouped into pieces: a new piece starts where the speaker changes or after a pause.
    /// Spacing between words is kept; the confidence is the words' mean probability.</summary>
    internal static List<Piece> Scribe(JsonNode answer)
    {
        var pieces = new List<Piece>();
        var text = new System.Text.StringBuilder();
        double start = 0, end = 0, logprob = 0;
        int speaker = -1, words = 0;
        void Close()
        {
            var t = text.ToString().Trim();
            if (t.Length > 0) pieces.Add(new Piece(start, end, speaker, Language(t), t, (float)Math.Exp(logprob / words)));
            text.Clear();
            logprob = 0;
            words = 0;
        }
        foreach (var w in answer["words"]!.AsArray())
        {
            var type = w!["type"]?.GetValue<string>();
            if (type == "spacing")
            {
                if (words > 0) text.Append(w["text"]!.GetValue<string>());
                continue;
            }
            if (type != "word") continue;
            // "speaker_0" → 0
            var who = w["speaker_id"]?.GetValue<string>() is { } id ? int.Parse(id[(id.LastIndexOf('_') + 1)..]) : 0;
            var at = w["start"]!.GetValue<double>();
            if (words > 0 && (who != speaker || at - end > Pause)) Close();
            if (words == 0) (start, speaker) = (at, who);
            text.Append(w["text"]!.GetValue<string>());
            end = w["end"]!.GetValue<double>();
            logprob += w["logprob"]?.GetValue<double>() ?? 0;
            words++;
        }
        if (words > 0) Close();
        return pieces;
    }

    // Scribe names one language for the whole file; a meeting mixes Thai and English, so each piece goes by its letters.
    private static string Language(string text) => L.HasThai(text) ? "th" : "en";

    /// <summary>The service's own words for an error: Azure's error.message, ElevenLabs' detail; else the body as it came.</summary>
    private static string Reason(string body)
    {
        try
        {
            if (JsonNode.Parse(body) is JsonObject o && (o["error"] ?? o["detail"]) is { } e)
                return e is JsonObject d && d["message"] is { } m ? m.ToString() : e.ToString();
        }
        catch (JsonException) { }
        return body;
    }
}
