/*
 * Tests the speech pipeline with synthetic tones instead of real speech. A fake Azure
 * fast-transcription endpoint on a loopback port hears the WAV it is sent. It turns each loud tone
 * burst into a Thai phrase chosen by pitch, so Transcriber and Cloud run end to end without the
 * network. Settings.Current is shared, so each Azure test sets the endpoint and key before its
 * calls. Other tests cover grouping of Scribe words, voice regions and speakers, converting a
 * Whisper checkpoint to ggml, and the missing-model error.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using IxveLix.Meetings;
using IxveLix.Speech;
using NAudio.Wave;

namespace IxveLix.Tests;

public class TranscriptionTests
{
    /// <summary>
    /// Shared with the fake's pitch table, so expected texts match what it answers.
    /// </summary>
    const string Ours = "เราจะเริ่มคุยเรื่องระบบคลังสินค้ากันเลยครับ";
    const string Theirs = "ลูกค้าต้องการรายงานสองร้อยห้าสิบฉบับ";

    [Fact]
    public async Task TranscribesTwoTracksWithAzure()
    {
        using var azure = new AzureSpeech();
        // The region setting is pointed at the fake's URL, so requests go there.
        Settings.Current.AzureRegion = azure.Endpoint;
        Settings.Current.AzureKey = Secret.Seal(AzureSpeech.Key);
        // The microphone hears us, then the far end faintly through the speakers; the computer's track holds the
        // far end, then a closing phrase the service invented over a noise.
        var mic = new float[16000 * 12];
        // The mic holds a 300 Hz tone from 1 to 3 s and a faint 600 Hz copy from 5 to 7 s. Its RMS
        // of about 0.035 is still above the fake's threshold, so it gets transcribed too.
        Tone(mic, 1, 3, 300, 0.3f);
        Tone(mic, 5, 7, 600, 0.05f);
        var system = new float[16000 * 12];
        Tone(system, 5, 7, 600, 0.3f);
        Tone(system, 9, 10, 900, 0.3f);

        var (utterances, speakers) = await Transcriber.RunAsync(
            [new AudioTrack("mic", mic), new AudioTrack("system", system)], new TranscribeOptions(Engine: SpeechEngine.Azure));

        // Two utterances are expected, so the mic's faint copy and the 900 Hz phrase are left out.
        // The spelled-out number comes back as digits.
        Assert.Equal([Ours, "ลูกค้าต้องการรายงาน 250 ฉบับ"], utterances.Select(u => u.Text));
        // Start times come from the phrases' offsetMilliseconds.
        Assert.Equal([1.0, 5.0], utterances.Select(u => Math.Round(u.Start, 1)));
        Assert.All(utterances, u => Assert.Equal("th", u.Language));
        // Both voices are speaker 1 of their own track, and two people here.
        var (us, them) = (speakers[utterances[0].Speaker], speakers[utterances[1].Speaker]);
        Assert.NotEqual(us.Id, them.Id);
        Assert.Equal((0, Side.Us), (us.Track, us.Side));
        Assert.Equal((1, Side.Customer), (them.Track, them.Side));
        // A number may start with twenty, and repeated digits are no stutter.
        Assert.Equal("งบ 25,000,000 บาท", Transcriber.Clean("งบยี่สิบห้าล้านบาท"));
        Assert.Equal("10000 baht", Transcriber.Clean("10000 baht"));
    }

    [Fact]
    public async Task CloudErrorsAreToldInTheUsersWords()
    {
        using var azure = new AzureSpeech();
        Settings.Current.AzureRegion = azure.Endpoint;
        var speech = new float[16000 * 2];
        Tone(speech, 0.5, 1.5, 300, 0.3f);
        // The arguments after the samples stay fixed, so each case differs only in the key setting
        // or the audio.
        Task Send(float[] samples) => Cloud.TranscribeAsync(SpeechEngine.Azure, samples, "th", 0, null, default);

        // With no key, the call fails before any request is made.
        Settings.Current.AzureKey = null;
        var missing = await Assert.ThrowsAsync<UserException>(() => Send(speech));
        Assert.Equal(L.F("ใส่ API key ของ {0} ในหน้าตั้งค่าก่อน", "Azure AI Speech"), missing.Message);

        // The fake answers 401 to any other key.
        Settings.Current.AzureKey = Secret.Seal("not the key");
        var refused = await Assert.ThrowsAsync<UserException>(() => Send(speech));
        Assert.Equal(L.F("{0} ไม่รับ API key นี้ — ตรวจ key ในหน้าตั้งค่า", "Azure AI Speech"), refused.Message);

        Settings.Current.AzureKey = Secret.Seal(AzureSpeech.Key);
        // Empty audio gets a 400 from the fake. Its status and message are passed through into the
        // user's text.
        var failed = await Assert.ThrowsAsync<UserException>(() => Send([]));
        Assert.Equal(L.F("{0} ตอบกลับข้อผิดพลาด {1}: {2}", "Azure AI Speech", 400, "The audio file is empty."), failed.Message);
    }

    [Fact]
    public void ScribeWordsAreGroupedBySpeakerAndPause()
    {
        var answer = JsonNode.Parse("""
            {"language_code":"tha","text":"สวัสดี ครับ Hello again","words":[
              {"text":"สวัสดี","start":0.0,"end":0.5,"type":"word","speaker_id":"speaker_0","logprob":-0.1},
              {"text":" ","start":0.5,"end":0.6,"type":"spacing","speaker_id":"speaker_0"},
              {"text":"ครับ","start":0.6,"end":0.9,"type":"word","speaker_id":"speaker_0","logprob":-0.3},
              {"text":" ","start":0.9,"end":1.0,"type":"spacing","speaker_id":"speaker_0"},
              {"text":"Hello","start":1.0,"end":1.4,"type":"word","speaker_id":"speaker_1","logprob":0.0},
              {"text":" ","start":1.4,"end":3.0,"type":"spacing","speaker_id":"speaker_1"},
              {"text":"again","start":3.0,"end":3.4,"type":"word","speaker_id":"speaker_1","logprob":0.0}]}
            """)!;

        // Spacing tokens join the two speaker_0 words. The 1.6 s gap after "Hello" splits
        // speaker_1's words into two pieces. "tha" becomes "th". The 0.819 equals e to the mean
        // logprob, -0.2.
        Assert.Equal(
            [(0.0, 0.9, 0, "th", "สวัสดี ครับ", 0.819), (1.0, 1.4, 1, "en", "Hello", 1.0), (3.0, 3.4, 1, "en", "again", 1.0)],
            Cloud.Scribe(answer).Select(p => (p.Start, p.End, p.Speaker, p.Language, p.Text, Math.Round(p.Confidence, 3))));
    }

    [Fact]
    public void SpeechRegionsAndSpeakersOfTwoBursts()
    {
        foreach (var model in new[] { Models.Vad, Models.Segmentation, Models.Embedding })
            File.WriteAllText(model.ReadyPath, "");
        // Two 1.5 s tones of different pitch with 2.5 s of silence between them.
        var samples = new float[16000 * 8];
        Tone(samples, 1, 2.5, 300, 0.3f);
        Tone(samples, 5, 6.5, 600, 0.3f);

        var regions = Vad.Regions(samples);
        var turns = Diarizer.Turns(samples, 0);

        Assert.Equal([(1.0, 2.5), (5.0, 6.5)], regions.Select(r => (Math.Round(r.Start, 1), Math.Round(r.End, 1))));
        Assert.Equal([(1.0, 2.5, 0), (5.0, 6.5, 1)], turns.Select(t => (Math.Round(t.Start, 1), Math.Round(t.End, 1), t.Speaker)));
        // A speaker count from the attendees fixes the number of voices.
        Assert.Equal([0, 0], Diarizer.Turns(samples, 1).Select(t => t.Speaker));
    }

    [Fact]
    public async Task ConvertsAWhisperCheckpointThatWhisperLoads()
    {
        // A tiny model width keeps the checkpoint file small.
        const int D = 64;
        var folder = Directory.CreateDirectory(Path.Combine(TestData.Root, "whisper-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "config.json"), $$"""
            {"vocab_size":51865,"num_mel_bins":80,"d_model":{{D}},"encoder_layers":1,"decoder_layers":1,
             "encoder_attention_heads":2,"decoder_attention_heads":2,"max_source_positions":1500,"max_target_positions":448}
            """);
        // GPT-2 byte pieces: "Ġ" is the space byte (whisper.cpp needs that token), "à¸ģ" the UTF-8 bytes of "ก".
        File.WriteAllText(Path.Combine(folder, "vocab.json"), """{"a":1,"!":0,"Ġ":2,"Ġthe":3,"à¸ģ":4}""");
        var checkpoint = Checkpoint(D);
        WriteSafetensors(Path.Combine(folder, "model.safetensors"), checkpoint);
        var bin = Path.Combine(folder, "ggml.bin");

        // The converter reads config.json, vocab.json and model.safetensors from the folder.
        Ggml.Convert(folder, bin);

        using (var r = new BinaryReader(File.OpenRead(bin)))
        {
            // The ggml header: magic, vocabulary size, audio context, width, heads and layers,
            // text context, width, heads and layers, mel bins, and 1 for f16 weights.
            Assert.Equal([0x67676d6c, 51865, 1500, D, 2, 1, 448, D, 2, 1, 80, 1], Enumerable.Range(0, 12).Select(_ => r.ReadInt32()));
            // An 80 × 201 mel filter bank of floats follows; 201 is the bin count for a 400-point
            // FFT.
            Assert.Equal((80, 201), (r.ReadInt32(), r.ReadInt32()));
            r.BaseStream.Position += 80 * 201 * 4;
            // Tokens come in id order, with byte pieces turned back into UTF-8 text.
            Assert.Equal(["!", "a", " ", " the", "ก"],
                Enumerable.Range(0, r.ReadInt32()).Select(_ => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()))));
            var tensors = new Dictionary<string, (int[] Dims, int Type)>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                // Each tensor record: dimension count, name length and type, then the dimensions,
                // the name and the data.
                var (dimCount, length, type) = (r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                var dims = Enumerable.Range(0, dimCount).Select(_ => r.ReadInt32()).ToArray();
                var name = Encoding.UTF8.GetString(r.ReadBytes(length));
                // The data takes the product of the dimensions times 4 bytes for f32, or 2 for
                // f16.
                r.BaseStream.Position += dims.Aggregate(1L, (a, b) => a * b) * (type == 0 ? 4 : 2);
                tensors[name] = (dims, type);
            }
            // proj_out is the token embedding again and is left out.
            Assert.Equal(checkpoint.Count - 1, tensors.Count);
            Assert.DoesNotContain("proj_out.weight", tensors.Keys);
            // Dims innermost first, then the type: 0 = f32, 1 = f16.
            string Of(string name) => $"{string.Join(" ", tensors[name].Dims)} / {tensors[name].Type}";
            // The [51865, d] embedding reads innermost first, as "d 51865".
            Assert.Equal($"{D} 51865 / 1", Of("decoder.token_embedding.weight"));
            // [d, 80, 3] reversed is "3 80 d".
            Assert.Equal($"3 80 {D} / 1", Of("encoder.conv1.weight"));
            // The bias gains a leading dimension of 1 and stays f32.
            Assert.Equal($"1 {D} / 0", Of("encoder.conv1.bias"));
            Assert.Equal($"{D} 1500 / 0", Of("encoder.positional_embedding"));
            Assert.Equal($"{D} {D} / 1", Of("encoder.blocks.0.attn.key.weight"));
            Assert.Equal($"{D} {D} / 1", Of("decoder.blocks.0.cross_attn.key.weight"));
            Assert.Equal($"{4 * D} / 0", Of("decoder.blocks.0.mlp.0.bias"));
        }
        Assert.Equal(Ggml.MelFilters(80), Ggml.ReadMelFilters(bin));

        var second = new float[16000];
        Tone(second, 0, 1, 440, 0.3f);
        // Loading the file and running one second of tone shows whisper accepts it; the text is
        // not checked.
        using (var recognizer = new Recognizer("th", "", false, thaiModel: bin))
            await recognizer.RecognizeAsync(second, "th", default);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AMissingModelIsNamed()
    {
        // The fresh data folder from TestData has no downloaded models.
        var ex = Assert.Throws<UserException>(() => Models.Need(Models.Multilingual));
        Assert.Equal(L.F("ยังไม่มีโมเดล \"{0}\" — ดาวน์โหลดโมเดลในหน้าตั้งค่าก่อน", L.T(Models.Multilingual.Title)), ex.Message);
    }

    static void Tone(float[] into, double from, double to, double hz, float amplitude)
    {
        // Seconds become sample indices at 16 kHz, so 1 to 3 s fills samples 16000 to 47999.
        for (var i = (int)(from * 16000); i < (int)(to * 16000); i++)
            into[i] = amplitude * (float)Math.Sin(2 * Math.PI * hz * i / 16000);
    }

    /// <summary>The tensors of a one-layer Hugging Face Whisper with d_model <paramref name="d"/>.</summary>
    static List<(string Name, int[] Shape)> Checkpoint(int d)
    {
        // Hugging Face names. proj_out is included so the test can see it dropped.
        var t = new List<(string Name, int[] Shape)>
        {
            ("model.encoder.conv1.weight", [d, 80, 3]), ("model.encoder.conv1.bias", [d]),
            ("model.encoder.conv2.weight", [d, d, 3]), ("model.encoder.conv2.bias", [d]),
            ("model.encoder.embed_positions.weight", [1500, d]),
            ("model.encoder.layer_norm.weight", [d]), ("model.encoder.layer_norm.bias", [d]),
            ("model.decoder.embed_tokens.weight", [51865, d]), ("model.decoder.embed_positions.weight", [448, d]),
            ("model.decoder.layer_norm.weight", [d]), ("model.decoder.layer_norm.bias", [d]),
            ("proj_out.weight", [51865, d]),
        };
        foreach (var tower in new[] { "encoder", "decoder" })
        {
            var p = $"model.{tower}.layers.0.";
            // The decoder also has cross-attention, named encoder_attn.
            foreach (var a in tower == "encoder" ? ["self_attn"] : new[] { "self_attn", "encoder_attn" })
            {
                // The key projection has no bias; q, v and out do.
                t.Add(($"{p}{a}.k_proj.weight", [d, d]));
                foreach (var x in new[] { "q_proj", "v_proj", "out_proj" })
                    t.AddRange([($"{p}{a}.{x}.weight", [d, d]), ($"{p}{a}.{x}.bias", [d])]);
                t.AddRange([($"{p}{a}_layer_norm.weight", [d]), ($"{p}{a}_layer_norm.bias", [d])]);
            }
            t.AddRange([($"{p}fc1.weight", [4 * d, d]), ($"{p}fc1.bias", [4 * d]), ($"{p}fc2.weight", [d, 4 * d]), ($"{p}fc2.bias", [d]),
                ($"{p}final_layer_norm.weight", [d]), ($"{p}final_layer_norm.bias", [d])]);
        }
        return t;
    }

    /// <summary>Half-precision weights of small, fixed values, as a safetensors file: the header length, the JSON header, the data.</summary>
    static void WriteSafetensors(string path, List<(string Name, int[] Shape)> tensors)
    {
        var header = new JsonObject();
        long offset = 0;
        foreach (var (name, shape) in tensors)
        {
            // F16 takes 2 bytes per element, and each tensor's offsets are relative to the data
            // after the header.
            var bytes = shape.Aggregate(1L, (a, b) => a * b) * 2;
            header[name] = new JsonObject { ["dtype"] = "F16", ["shape"] = new JsonArray([.. shape.Select(s => (JsonNode)s)]), ["data_offsets"] = new JsonArray(offset, offset + bytes) };
            offset += bytes;
        }
        using var w = new BinaryWriter(File.Create(path));
        var json = Encoding.UTF8.GetBytes(header.ToJsonString());
        // An 8-byte little-endian length comes before the JSON header.
        w.Write((long)json.Length);
        w.Write(json);
        var half = new byte[2];
        // offset counts bytes, so half of it is the number of values written.
        for (long i = 0; i < offset / 2; i++)
        {
            // Small varied values stay finite in f16 and give the converter non-constant data.
            BinaryPrimitives.WriteHalfLittleEndian(half, (Half)(0.02f * MathF.Sin(i * 0.37f)));
            w.Write(half);
        }
    }

    /// <summary>Azure AI Speech fast transcription on 127.0.0.1: it hears the WAV it is sent and answers in Azure's
    /// format. Each burst of tone is a phrase: its pitch says which sentence and voice it is, the voices numbered from
    /// 1 as they first speak; the locale is the definition's Thai one, and speakers come only with diarization on.</summary>
    sealed class AzureSpeech : IDisposable
    {
        public const string Key = "azure-test-key";
        /// <summary>
        /// The keys are the pitches Bursts rounds to.
        /// </summary>
        static readonly Dictionary<int, string> Sentences = new() { [300] = Ours, [600] = Theirs, [900] = "ขอบคุณที่รับชม" };
        readonly HttpListener listener = new();
        public string Endpoint { get; }

        public AzureSpeech()
        {
            // Binding port 0 gets a free loopback port for the listener prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Endpoint = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Endpoint);
            listener.Start();
            _ = ServeAsync();
        }

        async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                var (status, answer) = Answer(c.Request);
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
            }
        }

        static JsonObject Error(string code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        static (int, JsonNode) Answer(HttpListenerRequest request)
        {
            // Only a POST to the transcribe path with an api-version is served.
            if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/speechtotext/transcriptions:transcribe"
                || request.QueryString["api-version"] is null)
                return (404, Error("NotFound", "Resource not found"));
            // The fake sends 401 for a wrong key, and the client turns that into the user's
            // message.
            if (request.Headers["Ocp-Apim-Subscription-Key"] != Key)
                return (401, Error("PermissionDenied", "Access denied due to invalid subscription key."));
            // The client sends a JSON definition part and a WAV audio part.
            var parts = Parts(request);
            var definition = JsonNode.Parse(parts["definition"])!;
            float[] samples;
            using (var wav = new WaveFileReader(new MemoryStream(parts["audio"])))
            {
                // The client must send 16 kHz mono.
                Assert.Equal((16000, 1), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels));
                samples = new float[wav.SampleCount];
                wav.ToSampleProvider().Read(samples.AsSpan());
            }
            if (samples.Length == 0) return (400, Error("InvalidAudioFormat", "The audio file is empty."));

            // Thai is used when th-TH is among the locales, otherwise en-US.
            var locale = definition["locales"]!.AsArray().Select(l => (string)l!).FirstOrDefault(l => l == "th-TH") ?? "en-US";
            var diarize = definition["diarization"]?["enabled"]?.GetValue<bool>() == true;
            var voices = new List<int>();
            var phrases = new JsonArray();
            foreach (var (start, end, hz) in Bursts(samples))
            {
                // Voices are numbered by first appearance: the first pitch heard is speaker 1.
                if (!voices.Contains(hz)) voices.Add(hz);
                var phrase = new JsonObject
                {
                    ["offsetMilliseconds"] = start * 1000 / 16000, ["durationMilliseconds"] = (end - start) * 1000 / 16000,
                    ["text"] = Sentences[hz], ["locale"] = locale, ["confidence"] = 0.9,
                };
                if (diarize) phrase["speaker"] = voices.IndexOf(hz) + 1;
                phrases.Add(phrase);
            }
            return (200, new JsonObject
            {
                ["durationMilliseconds"] = samples.Length * 1000 / 16000,
                ["combinedPhrases"] = new JsonArray(new JsonObject { ["text"] = string.Join(" ", phrases.Select(p => (string)p!["text"]!)) }),
                ["phrases"] = phrases,
            });
        }

        /// <summary>Stretches of 50 ms windows louder than -37 dBFS, each with its pitch from the zero crossings, to the nearest 300 Hz.</summary>
        static IEnumerable<(int Start, int End, int Hz)> Bursts(float[] s)
        {
            // 800 samples are 50 ms at 16 kHz.
            const int window = 800;
            for (var at = 0; at + window <= s.Length; at += window)
            {
                if (!Loud(at)) continue;
                var start = at;
                while (at + window <= s.Length && Loud(at)) at += window;
                // A sine crosses zero twice per cycle. So a 600 Hz burst of 2 s gives about 2400
                // crossings, and 2400 / 2 s / 2 = 600 Hz, which rounds to 2 × 300.
                var crossings = Enumerable.Range(start + 1, at - start - 1).Count(i => s[i - 1] < 0 != s[i] < 0);
                yield return (start, at, (int)Math.Round(crossings * 16000.0 / (at - start) / 2 / 300) * 300);
            }
            // A window is loud when its RMS is over 0.014. A 0.3 sine has an RMS of about 0.21.
            bool Loud(int at) => Math.Sqrt(s.Skip(at).Take(window).Average(x => x * x)) > 0.014;
        }

        /// <summary>The fields of a multipart/form-data body by name.</summary>
        static Dictionary<string, byte[]> Parts(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            // Latin-1 maps each byte to one character and back, so the binary audio survives
            // splitting as text.
            var text = Encoding.Latin1.GetString(body.ToArray());
            // Parts are separated by the Content-Type boundary with "--" in front.
            var boundary = "--" + request.ContentType!.Split("boundary=")[1].Trim('"');
            var parts = new Dictionary<string, byte[]>();
            // This drops the text before the first boundary and the closing "--" after the last.
            foreach (var part in text.Split(boundary).Skip(1).SkipLast(1))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var name = System.Text.RegularExpressions.Regex.Match(part[..split], "name=\"?([^\";\r\n]+)").Groups[1].Value;
                // The body starts after the blank line, and its trailing CRLF before the next
                // boundary is cut.
                parts[name] = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
            }
            return parts;
        }

        public void Dispose() => listener.Close();
    }
}
