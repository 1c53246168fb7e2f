using IxveLix.Meetings;

namespace IxveLix.Speech;

/// <summary>Runs the whole pipeline for every source track and merges the
/// result into one transcript.</summary>
internal static class Transcriber
{
    private const double MaxPiece = 25.0;
    private static readonly string[] Invented =
    [
        "ขอบคุณที่รับชม", "ขอบคุณสําหรับการรับชม", "ขอบคุณสำหรับการรับชม",
        "ซับไตเติ้ล", "คำบรรยาย",
        "subtitles by", "thank you for watching", "thanks for watching",
        "please subscribe", "subscribe", "amara.org",
        "ติดตามช่อง", "กดไลค์", "กดติดตาม",
    ];

    public static async Task<(List<Utterance> Utterances, List<Speaker> Speakers)> RunAsync(
        IReadOnlyList<AudioTrack> tracks, TranscribeOptions o,
        IProgress<Stage>? progress = null, CancellationToken ct = default)
    {
        var utterances = new List<Utterance>();
        var speakers = new List<Speaker>();
        using var recognizer = o.Engine == 0
            ? await Task.Run(() => new Recognizer(o.Languages, o.Prompt, o.Gpu), ct) : null;

        var total = tracks.Sum(t => t.Samples.Length);
        double before = 0;
        for (var ti = 0; ti < tracks.Count; ti++)
        {
            var track = tracks[ti];
            // Tracks under 8000 samples are skipped and add nothing to progress.
            if (track.Samples.Length < 8000) continue;

            var ids = new Dictionary<int, int>();
            int SpeakerId(int local)
            {
                if (!ids.TryGetValue(local, out var id))
                {
                    // Global ids are handed out in first-seen order across tracks, so the same
                    // local label on two tracks becomes two speakers.
                    id = speakers.Count;
                    ids[local] = id;
                    speakers.Add(new Speaker
                    {
                        Id = id, Track = ti,
                        Side = tracks.Count > 1
                            ? (ti == 0 ? Side.Us : Side.Customer) : Side.Unknown,
                    });
                }
                return id;
            }

            if (recognizer is null)
            {
                // Cloud engines do their own diarisation and segmentation.
                progress?.Report(new Stage(
                    L.F("ถอดเสียงด้วย {0} ({1})", Cloud.Name(o.Engine), track.Label),
                    before / Math.Max(1.0, total)));
                var pieces = await Cloud.TranscribeAsync(
                    o.Engine, track.Samples, o.Languages,
                    tracks.Count == 1 ? o.Speakers : 0, null, ct);
                foreach (var piece in pieces)
                {
                    var text = Clean(piece.Text);
                    if (text.Length == 0) continue;
                    utterances.Add(new Utterance
                    {
                        Start = Math.Round(piece.Start, 2),
                        End = Math.Round(piece.End, 2),
                        Speaker = SpeakerId(piece.Speaker),
                        Language = piece.Language,
                        Text = text,
                        Confidence = piece.Confidence,
                    });
                }
                before += track.Samples.Length;
                continue;
            }

            progress?.Report(new Stage(L.F("หาช่วงที่มีเสียงพูด ({0})", track.Label), before / Math.Max(1.0, total)));
            var regions = await Task.Run(() => Vad.Regions(track.Samples, MaxPiece), ct);

            progress?.Report(new Stage(L.F("แยกผู้พูด ({0})", track.Label), before / Math.Max(1.0, total)));
            var turns = await Task.Run(() => Diarizer.Turns(track.Samples,
                tracks.Count == 1 ? o.Speakers : 0), ct);
            var pieces2 = Pieces(regions, turns);
            for (var pi = 0; pi < pieces2.Count; pi++)
            {
                ct.ThrowIfCancellationRequested();
                var (start, end, local) = pieces2[pi];
                var samples = Audio.Slice(track.Samples, start, end);
                // Near-silent slices are skipped before recognition to avoid invented text.
                if (Audio.Rms(samples) < 0.0002f) continue;

                var lang = o.Languages == "auto" ? null : o.Languages;
                var pieces = await Task.Run(() => recognizer.RecognizeAsync(
                    Pad(Audio.Normalize(samples)), lang, ct), ct);
                foreach (var piece in pieces)
                {
                    var text = Clean(piece.Text);
                    if (text.Length == 0) continue;
                    // Only longer output is tested, so short genuine phrases that share words with
                    // the prompt survive.
                    if (o.Prompt.Length > 0 && text.Length > 20
                        && Similar(text, o.Prompt) > 0.5) continue; // prompt echo
                    utterances.Add(new Utterance
                    {
                        Start = Math.Round(start + Math.Min(piece.Start, end - start), 2),
                        End = Math.Round(start + Math.Min(piece.End, end - start), 2),
                        Speaker = SpeakerId(local),
                        Language = piece.Language,
                        Text = text,
                        Confidence = piece.Confidence,
                    });
                }
                progress?.Report(new Stage(L.F("ถอดเสียง ({0}) {1}/{2}", track.Label, pi + 1, pieces2.Count),
                    (before + (pi + 1.0) / pieces2.Count * track.Samples.Length) / Math.Max(1.0, total)));
            }
            before += track.Samples.Length;
        }

        // Echo removal and merging both rely on start order.
        utterances.Sort((a, b) => a.Start.CompareTo(b.Start));

        // When the remote side is the system output of the same call, the
        // MIC capture carries it too. Keep the remote voice and drop the
        // bleed heard on the microphone.
        if (tracks.Count > 1)
            DropEchoes(utterances, speakers);

        return (MergeShort(utterances), speakers);
    }

    /// <summary>Cut the speech regions at diarisation turn boundaries so
    /// every piece belongs to exactly one voice.</summary>
    public static List<(double Start, double End, int Speaker)> Pieces(
        List<(double Start, double End)> regions, List<Turn> turns)
    {
        var raw = new List<(double Start, double End, int Speaker)>();
        foreach (var (rs, re) in regions)
        {
            var local = turns.Where(t => t.End > rs && t.Start < re).OrderBy(t => t.Start).ToList();
            if (local.Count == 0)
            {
                // No diarisation evidence: keep it as one piece under the
                // nearest voice rather than splitting blindly.
                var nearest = turns.OrderBy(t => Math.Min(Math.Abs(t.Start - re), Math.Abs(t.End - rs))).FirstOrDefault();
                raw.Add((rs, re, nearest?.Speaker ?? 0));
                continue;
            }

            var cursor = rs;
            for (var j = 0; j < local.Count; j++)
            {
                // The last turn runs to the region end; earlier turns stop where the next turn
                // starts, clamped so a piece never runs backwards past the cursor. Turn starts
                // 1.0, 4.0 in region 0.5–6.0 give pieces 0.5–4.0 and 4.0–6.0.
                var end = j + 1 < local.Count ? Math.Max(cursor, Math.Min(re, local[j + 1].Start)) : re;
                // Slivers under 0.3 s are folded into the previous piece when it ends within 0.05
                // s of the cursor; otherwise they are dropped.
                if (end - cursor >= 0.3) raw.Add((cursor, end, local[j].Speaker));
                else if (raw.Count > 0 && raw[^1].End >= cursor - 0.05)
                    raw[^1] = (raw[^1].Start, end, raw[^1].Speaker);
                cursor = end;
            }
        }

        // Join close neighbours of the same voice while they still fit the
        // recognizer window.
        var merged = new List<(double Start, double End, int Speaker)>();
        foreach (var p in raw)
        {
            // Same voice, gap under 0.6 s, and the joined span must stay within MaxPiece so one
            // piece still fits one recognizer call.
            if (merged.Count > 0 && merged[^1].Speaker == p.Speaker
                && p.Start - merged[^1].End < 0.6 && p.End - merged[^1].Start <= MaxPiece)
                merged[^1] = (merged[^1].Start, p.End, p.Speaker);
            else
                merged.Add(p);
        }
        return merged;
    }

    /// <summary>
    /// Slices shorter than 17600 samples are padded with trailing silence up to that length.
    /// </summary>
    private static float[] Pad(float[] s) => s.Length >= 17600 ? s
        : [.. s, .. new float[17600 - s.Length]];

    public static string Clean(string text)
    {
        var t = ThaiNumbers.ToDigits(text.Trim());
        // Non-speech tags some engines emit for silence.
        t = System.Text.RegularExpressions.Regex.Replace(t,
            @"[\[\(](music|เพลง|ดนตรี|เสียงดนตรี|applause|ปรบมือ|blank_audio|silence)[\]\)]", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        if (t.Length == 0) return "";

        // Whisper hallucinates closing phrases over silence. Short output
        // that contains one of them is dropped entirely.
        var lower = t.ToLowerInvariant();
        // A phrase only counts when the whole text is at most 24 characters longer than it, so a
        // long real sentence that happens to contain "subscribe" is kept.
        if (Invented.Any(p => lower.Contains(p) && lower.Length < p.Length + 25)) return "";

        // Collapse stutters such as "แอร์ แอร์ แอร์ แอร์". A repeat that starts with a digit is part
        // of a number, so "10000" stays.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"(?!\d)(\S{1,30}?)(?:\s*\1){3,}", "$1");
        return t.Trim();
    }

    private static void DropEchoes(List<Utterance> list, List<Speaker> speakers)
    {
        var track = speakers.ToDictionary(s => s.Id, s => s.Track);
        var remote = list.Where(u => track[u.Speaker] == 1).ToList();
        // Only track 0 utterances are removed, and only when a track 1 utterance overlaps within 1
        // s and the texts match above 0.6; the remote copy is always kept.
        list.RemoveAll(u => track[u.Speaker] == 0
            && remote.Any(r => r.Start < u.End + 1.0 && u.Start < r.End + 1.0
                && Similar(u.Text, r.Text) > 0.6));
    }

    /// <summary>Dice similarity over two-character grams, for comparing
    /// overlapping Thai text without word boundaries.</summary>
    public static double Similar(string a, string b)
    {
        static HashSet<string> Grams(string s)
        {
            var t = new string([.. s.Where(char.IsLetterOrDigit)]).ToLowerInvariant();
            var set = new HashSet<string>();
            for (var i = 0; i + 1 < t.Length; i++) set.Add(t.Substring(i, 2));
            return set;
        }
        var ga = Grams(a);
        var gb = Grams(b);
        // Text with fewer than two letters or digits has no grams and matches nothing.
        if (ga.Count == 0 || gb.Count == 0) return 0;
        // Result is 0 to 1. For "abc" and "abd", the grams {ab, bc} and {ab, bd} share one, giving
        // 2·1/4 = 0.5.
        return 2.0 * ga.Count(gb.Contains) / (ga.Count + gb.Count);
    }

    /// <summary>Join fragments the recognizer split mid-thought. Only
    /// neighbours of the same voice with a small gap, and never so long
    /// that a single text block becomes unwieldy.</summary>
    private static List<Utterance> MergeShort(List<Utterance> list)
    {
        var output = new List<Utterance>();
        foreach (var u in list)
        {
            var prev = output.Count > 0 ? output[^1] : null;
            if (prev is not null
                && prev.Speaker == u.Speaker
                && u.Start - prev.End < 1.0
                && (u.Text.Length < 12 || prev.Text.Length < 12)
                && prev.Text.Length + u.Text.Length < 300)
            {
                prev.Text = Join(prev.Text, u.Text);
                prev.End = u.End;
                // The merged block keeps the weaker confidence of its parts.
                prev.Confidence = Math.Min(prev.Confidence, u.Confidence);
            }
            else output.Add(u);
        }
        return output;
    }

    /// <summary>Join two fragments without inserting a space inside a
    /// Thai run — Thai text has no word boundaries and a gratuitous space
    /// produces a phrase no one ever said.</summary>
    public static string Join(string a, string b)
    {
        static bool IsThaiChar(char c) => L.HasThai(c.ToString());
        if (a.Length > 0 && b.Length > 0 && IsThaiChar(a[^1]) && IsThaiChar(b[0])) return a + b;
        return (a + " " + b).Trim();
    }
}
