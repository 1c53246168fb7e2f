using Whisper.net;

namespace IxveLix.Speech;

public sealed record Recognized(double Start, double End, string Text, string Language, float Confidence);

/// Mixed-language Whisper wrapper. The language assigned to a clip decides which model transcribes it:
/// the Thai model for Thai, the multilingual model for English. When one of them is missing, the other
/// covers both languages. Per-clip language ID runs only on auto-detect with both roles available.
internal sealed class Recognizer : IDisposable
{
    static readonly string[] Candidates = ["th", "en"];

    readonly WhisperFactory? language, thai, multi;
    readonly WhisperProcessor? detect, th, en;
    readonly string languages;

    /// Which runtime library actually loaded on this machine, or "" if none has yet.
    public static string Runtime => Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary?.ToString() ?? "";

    /// GPU: try Vulkan first, then fall back to CPU. No GPU: CPU only. Process-wide:
    /// Configure once, however many recognizers the app builds.
    static bool configured;
    static void Configure(bool gpu)
    {
        if (configured) return;
        configured = true;
        Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = gpu
            ? [Whisper.net.LibraryLoader.RuntimeLibrary.Vulkan, Whisper.net.LibraryLoader.RuntimeLibrary.Cpu]
            : [Whisper.net.LibraryLoader.RuntimeLibrary.Cpu];
    }

    public Recognizer(string languages, string prompt, bool gpu, string? thaiModel = null, string? multiModel = null)
    {
        Configure(gpu);
        this.languages = languages;
        var o = new WhisperFactoryOptions { UseGpu = gpu };
        // Thread count is cores minus two, clamped to 2–8: 4 cores gives 2, 12 cores gives 8, 1
        // core still gives 2.
        int threads = Math.Max(2, Math.Min(8, Environment.ProcessorCount - 2));
        thaiModel ??= Models.Thai.Installed ? Models.Thai.ReadyPath : null;
        multiModel ??= Models.Multilingual.Installed ? Models.Multilingual.ReadyPath : null;

        // `prompt` seeds every processor built here; each clip is transcribed on its own, without context.
        WhisperProcessor Mk(WhisperFactory f, string? lang) =>
            (prompt.Length > 0 ? f.CreateBuilder().WithPrompt(prompt) : f.CreateBuilder())
            .WithLanguage(lang!).WithThreads(threads).WithProbabilities().WithNoContext().Build();

        // Dedicated Thai model: built whenever it's installed and the session isn't English-only.
        if (languages != "en" && thaiModel != null)
        {
            thai = WhisperFactory.FromPath(thaiModel, o);
            th = Mk(thai, "th");
        }

        // Multilingual model: the English reader, and the Thai one too when no Thai model was built.
        // Built once, shared, disposed once — roles just differ in language.
        if (multiModel != null)
        {
            // On a Thai-only session with a Thai model already built, the multilingual model is
            // never loaded.
            if (languages != "th" || th == null)
            {
                multi = WhisperFactory.FromPath(multiModel, o);
                // On a Thai-only session without a Thai model, the multilingual reader is set to
                // Thai, so both roles transcribe Thai.
                en = Mk(multi, languages == "th" ? "th" : "en");
                // Only fills the Thai role when no dedicated Thai model was built; otherwise the
                // dedicated one is kept.
                th ??= Mk(multi, "th");
            }
        }

        // Reached when neither model is installed, or when the session is English-only and only
        // the Thai model exists.
        if (th is null && en is null) throw new UserException(L.T("ยังไม่มีโมเดลถอดเสียง — ดาวน์โหลดโมเดลก่อน"), null);

        // Language-ID model only matters when auto-detect may pick either language clip by clip — otherwise
        // the assignment in the session is the language.
        if (languages == "auto" && th != null && en != null && Models.Language.Installed)
        {
            language = WhisperFactory.FromPath(Models.Language.ReadyPath!, new() { UseGpu = gpu });
            detect = language.CreateBuilder().WithLanguage("auto").WithThreads(threads).Build();
        }
    }

    /// Pair detection between "th" and "en"; an undetermined result falls back to Thai.
    public (string Language, float Confidence) Detect(float[] samples)
    {
        // Without a detector the clip gets the session language, with confidence 1; "auto" with
        // one role lands on Thai.
        if (detect is null) return (languages == "en" ? "en" : "th", 1); // user-chosen single language → no detection needed
        var p = detect.DetectLanguageWithProbability(samples, Candidates);
        // Detection is limited to the two candidates, so English-or-Thai is the only possible
        // answer.
        return (p.Item1 ?? "th", p.Item2);
    }

    /// `lang` is the language the whole clip is transcribed with. Null = per-clip detection.
    /// A missing role falls back to the other processor.
    public async Task<List<Recognized>> RecognizeAsync(float[] samples, string? lang, CancellationToken ct)
    {
        lang ??= Detect(samples).Language;
        // A missing role falls back to the other processor; the recorded language stays the
        // requested one, not the model's.
        var p = lang == "en" ? en ?? th! : th ?? en!;
        var list = new List<Recognized>();
        await foreach (SegmentData s in p.ProcessAsync(samples, ct))
        {
            string text = s.Text.Trim();
            // Segments that are empty after trimming are dropped, so a silent clip yields an empty
            // list.
            if (text.Length > 0) list.Add(new Recognized(s.Start.TotalSeconds, s.End.TotalSeconds, text, lang, s.Probability));
        }
        return list;
    }

    public void Dispose()
    {
        // Every processor goes before any factory it was built from.
        detect?.Dispose(); // processors before factories
        th?.Dispose(); en?.Dispose(); language?.Dispose(); thai?.Dispose(); multi?.Dispose();
    }
}
