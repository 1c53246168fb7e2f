/*
 * Downloads, checks and prepares the speech model files. InstallAsync walks each file of a
 * ModelInfo and passes it to DownloadAsync. DownloadAsync resumes from a ".part" file, checks the
 * byte count and SHA-256, and only then renames the file into place. Per-file byte counts are
 * merged into one overall fraction for the caller. Once every file is present, Prepare runs on the
 * thread pool to unpack the segmentation ONNX from its tarball or to convert the Thai safetensors.
 * Need turns any missing model into a user-facing error.
 */
using System.Formats.Tar;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.BZip2;

namespace IxveLix.Speech;

/// ตัวดาวน์โหลดและติดตั้งโมเดล
static class Models
{
    // ตรึงรุ่น (revision) ด้วย commit hash จริง ให้ได้ไฟล์เดิมเสมอ
    // https://huggingface.co/ggerganov/whisper.cpp/tree/main
    const string WhisperCpp = "https://huggingface.co/ggerganov/whisper.cpp/resolve/5359861c739e955e79d9a303bcbc70fb988958b1/";
    // https://huggingface.co/typhoon-ai/typhoon-whisper-turbo/tree/main
    const string Typhoon    = "https://huggingface.co/typhoon-ai/typhoon-whisper-turbo/resolve/3c03fa84c26f172944422ceb8a4e88a2dbc08b10/";
    // รุ่น sherpa-onnx — ไฟล์ .onnx พร้อมใช้บน GitHub release
    const string Sherpa     = "https://github.com/k2-fsa/sherpa-onnx/releases/download/";

    /// <summary>
    /// Each file entry gives the local name under Paths.Models, the URL, the exact expected byte
    /// count and a lowercase hex SHA-256 that MatchesAsync compares against.
    /// </summary>
    public static readonly ModelInfo Vad = new("vad", "ตรวจจับเสียงพูด (Silero VAD)", "silero_vad.onnx",
        [new("silero_vad.onnx", $"{Sherpa}asr-models/silero_vad.onnx", 643_854,
             "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6")], "MIT");

    /// <summary>
    /// This download is a tar.bz2 archive rather than a ready model; Prepare pulls the entry ending
    /// in "/model.onnx" out to ReadyPath and then deletes the archive.
    /// </summary>
    public static readonly ModelInfo Segmentation = new("segmentation", "แบ่งช่วงผู้พูด (pyannote segmentation 3.0)", "pyannote-segmentation.onnx",
        [new("pyannote-seg.tar.bz2", $"{Sherpa}speaker-segmentation-models/sherpa-onnx-pyannote-segmentation-3-0.tar.bz2", 6_958_444,
             "24615ee884c897d9d2ba09bb4d30da6bb1b15e685065962db5b02e76e4996488")], "MIT");

    public static readonly ModelInfo Embedding = new("embedding", "จำเสียงผู้พูด (3D-Speaker CAM++)", "campplus.onnx",
        [new("campplus.onnx", $"{Sherpa}speaker-recongition-models/3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx", 28_281_164,
             "aa3cfc16963a10586a9393f5035d6d6b57e98d358b347f80c2a30bf4f00ceba2")], "Apache-2.0");

    public static readonly ModelInfo Language = new("language", "ตรวจภาษา (Whisper base)", "ggml-base.bin",
        [new("ggml-base.bin", $"{WhisperCpp}ggml-base.bin", 147_951_465,
             "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe")], "MIT");

    public static readonly ModelInfo Multilingual = new("multilingual", "ถอดเสียงภาษาอังกฤษ (Whisper large-v3-turbo)", "ggml-large-v3-turbo.bin",
        [new("ggml-large-v3-turbo.bin", $"{WhisperCpp}ggml-large-v3-turbo.bin", 1_624_555_275,
             "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69")], "MIT");

    // Safetensors เต็ม แปลงเป็น ggml ในเครื่อง
    public static readonly ModelInfo Thai = new("thai", "ถอดเสียงภาษาไทย (Typhoon Whisper Turbo)", "ggml-typhoon-whisper-turbo.bin", [
        new("typhoon-whisper-turbo-hf/config.json", $"{Typhoon}config.json", 1229, ""),
        new("typhoon-whisper-turbo-hf/vocab.json", $"{Typhoon}vocab.json", 835_528, ""),
        new("typhoon-whisper-turbo-hf/model.safetensors", $"{Typhoon}model.safetensors", 1_617_825_448,
            "31932069c4bd456ce934d0db18eb01e3c81d8976b9b87b313445b76a06b5bfa6")
    ], "MIT");

    /// <summary>
    /// Ready is true only when every model in this list reports Installed, and Missing sums Size
    /// over those that do not.
    /// </summary>
    public static IReadOnlyList<ModelInfo> All => [Vad, Segmentation, Embedding, Language, Thai, Multilingual];
    public static bool Ready => All.All(m => m.Installed);

    /// <summary>
    /// The timeout is disabled because single files run to 1,624,555,275 bytes, so only the
    /// CancellationToken can stop a stalled transfer.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task InstallAsync(ModelInfo model, IProgress<double>? progress = null,
                                          CancellationToken ct = default)
    {
        // An installed model triggers no download, no Prepare and no progress report.
        if (model.Installed) return;
        // Progress is (bytes of earlier files plus bytes of the current file) / total, clamped to
        // 1. For example, with a total of 1000 and a first file of 400, being 100 bytes into the
        // second file reports 0.5.
        long total = model.Size;
        long before = 0;
        // แต่ละไฟล์ต้องครบและตรงเช็คซัม — แสดงผลเป็น % รวม ข้ามไฟล์ที่ถูกต้องแล้ว
        foreach (var f in model.Files)
        {
            string local = Path.Combine(Paths.Models, f.Name);
            // The offset is copied per iteration because Progress<T> runs callbacks
            // asynchronously, and a late callback reading before would see a later file's value.
            long offset = before;
            await DownloadAsync(f, local,
                new Progress<long>(n => progress?.Report(Math.Min(1, (double)(offset + n) / total))), ct);
            // Files that DownloadAsync skipped as already valid still advance the offset, so later
            // files report from the right point.
            before += f.Size;
        }
        // Prepare does blocking disk and CPU work, so it runs on the thread pool, and only after
        // all files of the model are in place.
        await Task.Run(() => Prepare(model, ct), ct);
        progress?.Report(1);
    }

    /// ขนาดรวมของโมเดลที่ยังไม่ได้ติดตั้ง
    public static long Missing => All.Where(m => !m.Installed).Sum(m => m.Size);

    /// ดาวน์โหลดต่อจากชิ้นส่วน (.part) ที่ค้างอยู่ และตรวจเช็คซัม
    static async Task DownloadAsync(ModelFile f, string path, IProgress<long>? progress, CancellationToken ct)
    {
        // The folder is created first, because some file names include a subfolder, such as the
        // three Typhoon files.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A complete file of the right size and checksum skips the network entirely; a file with
        // an empty checksum passes on size alone.
        if (File.Exists(path) && new FileInfo(path).Length == f.Size && await MatchesAsync(path, f, ct)) return;

        string part = path + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file longer than the expected size cannot be resumed, so it is discarded and
        // the download restarts from zero.
        if (have > f.Size) { File.Delete(part); have = 0; }

        // When the .part already has exactly f.Size bytes, no request is sent and the file goes
        // straight to verification.
        if (have < f.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, f.Url);
            // The open-ended range asks for bytes from the current .part length to the end.
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            // ResponseHeadersRead streams the body instead of buffering it in memory;
            // EnsureSuccessStatusCode throws on any non-2xx status.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent) have = 0;   // เซิร์ฟเวอร์ไม่รองรับต่อช่วง

            using var input = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates a stale .part when the server sent the whole body, while
            // Append continues a resumed one.
            using var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                              FileAccess.Write, FileShare.None, 1 << 20);
            var buffer = new byte[1 << 20];
            long done = have;
            for (int n; (n = await input.ReadAsync(buffer, ct)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                // The reported count is absolute within this file, including resumed bytes, which
                // matches the offset arithmetic in InstallAsync.
                progress?.Report(done);
            }
        }
        // This check also catches a stream that ended early; the .part is deleted, so the next
        // attempt starts from zero.
        if (new FileInfo(part).Length != f.Size || !await MatchesAsync(part, f, ct))
        {
            File.Delete(part);
            throw new UserException(L.F("ไฟล์ {0} ที่ดาวน์โหลดมาไม่ตรงกับต้นฉบับ — ลองใหม่อีกครั้ง", f.Name));
        }
        // The rename happens only after verification, so the final path never holds an unchecked
        // file; overwrite replaces a file that failed the earlier check.
        File.Move(part, path, overwrite: true);
    }

    /// เช็คซัมว่าง = ยอมรับ
    static async Task<bool> MatchesAsync(string path, ModelFile f, CancellationToken ct)
    {
        // Only the Typhoon config.json and vocab.json entries have empty checksums here.
        if (f.Sha256.Length == 0) return true;
        using var stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexStringLower(hash) == f.Sha256;
    }

    /// <summary>
    /// Only the segmentation and Thai models need a step after download; the other models are used
    /// as downloaded.
    /// </summary>
    static void Prepare(ModelInfo model, CancellationToken ct)
    {
        if (model == Segmentation)
        {
            string tarball = Path.Combine(Paths.Models, model.Files[0].Name);
            bool extracted = false;
            // The tar stream is read through bzip2 decompression, and the loop stops at the first
            // matching entry that has a data stream.
            using (var reader = new TarReader(new BZip2InputStream(File.OpenRead(tarball))))
                while (!extracted && reader.GetNextEntry() is { } entry)
                    if (entry.Name.EndsWith("/model.onnx", StringComparison.Ordinal) && entry.DataStream is { } data)
                    {
                        // Writing to ".tmp" and then moving means ReadyPath only ever appears once
                        // it is complete.
                        using (var file = File.Create(model.ReadyPath + ".tmp")) data.CopyTo(file);
                        extracted = true;
                    }
            // When no entry matches, the tarball is kept and no ready file is created.
            if (!extracted) throw new UserException(L.T("ไฟล์โมเดลแบ่งช่วงผู้พูดไม่สมบูรณ์"));
            File.Move(model.ReadyPath + ".tmp", model.ReadyPath, overwrite: true);
            File.Delete(tarball);
        }
        else if (model == Thai)
        {
            // This folder name matches the prefix of the three Thai file names in the model
            // definition.
            string hf = Path.Combine(Paths.Models, "typhoon-whisper-turbo-hf");
            Ggml.Convert(hf, model.ReadyPath, null, ct);
            // Only the large safetensors file is removed after Ggml.Convert returns; config.json
            // and vocab.json remain.
            File.Delete(Path.Combine(hf, "model.safetensors"));
        }
    }

    /// ใช้เมื่อโมเดลยังไม่พร้อม — แจ้งให้ดาวน์โหลดก่อน
    public static void Need(params ModelInfo[] models)
    {
        // The check stops at the first model in argument order that is not installed.
        foreach (var m in models)
            if (!m.Installed)
                throw new UserException(L.F("ยังไม่มีโมเดล \"{0}\" — ดาวน์โหลดโมเดลในหน้าตั้งค่าก่อน", L.T(m.Title)));
    }
}
