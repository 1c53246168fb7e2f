using System.Security.Cryptography;
using System.Text.Json;
using IxveLix.Meetings;
using IxveLix.Speech;
using NAudio.Wave;

namespace IxveLix;

/// <summary>
/// The meetings on this computer: a folder per meeting under the data folder, holding the meeting and
/// its audio, and an index of list rows. Everything is sealed for the current Windows user.
/// </summary>
static class Library
{
    private static readonly object gate = new();
    private static List<MeetingEntry>? entries;

    private static string Root => Path.Combine(Paths.Local, "meetings");
    private static string Folder(string id) => Path.Combine(Root, id);
    private static string MeetingFile(string id) => Path.Combine(Folder(id), "meeting.dat");
    private static string IndexFile => Path.Combine(Root, "index.dat");

    /// <summary>Newest first.</summary>
    public static IReadOnlyList<MeetingEntry> All
    {
        get { lock (gate) return [.. Entries().OrderByDescending(e => e.Started)]; }
    }

    public static string NewId() => $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..22];

    public static bool Exists(string id) => File.Exists(MeetingFile(id));

    /// <summary>Throws when the meeting is missing or cannot be opened.</summary>
    public static Meeting Load(string id) =>
        JsonSerializer.Deserialize<Meeting>(Open(File.ReadAllBytes(MeetingFile(id)))) ?? throw new InvalidDataException(id);

    public static void Save(Meeting m)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Folder(m.Id));
            Write(MeetingFile(m.Id), JsonSerializer.SerializeToUtf8Bytes(m));
            var list = Entries();
            list.RemoveAll(e => e.Id == m.Id);
            list.Add(Entry(m));
            WriteIndex(list);
        }
    }

    /// <summary>The meeting, its audio and any recording files.</summary>
    public static void Delete(string id)
    {
        lock (gate)
        {
            if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), true);
            if (Directory.Exists(RecordingFolder(id))) Directory.Delete(RecordingFolder(id), true);
            var list = Entries();
            list.RemoveAll(e => e.Id == id);
            WriteIndex(list);
        }
    }

    /// <summary>Where the recorder appends its raw track*.rec files while recording.</summary>
    public static string RecordingFolder(string id) => Path.Combine(Paths.Local, "recordings", id);

    /// <summary>
    /// Deletes the audio of meetings that started more than <paramref name="days"/> days ago (0 = never),
    /// keeping their text; returns how many meetings lost their audio.
    /// </summary>
    public static int ExpireAudio(int days)
    {
        if (days <= 0) return 0;
        var count = 0;
        foreach (var e in All.Where(e => e.Started < DateTime.Now.AddDays(-days)))
            try
            {
                var m = Load(e.Id);
                if (!m.Tracks.Any(t => t.File.Length > 0)) continue;
                foreach (var t in m.Tracks.Where(t => t.File.Length > 0))
                {
                    File.Delete(Path.Combine(Folder(m.Id), t.File));
                    t.File = "";
                }
                m.AudioDeleted = DateTime.Now;
                Save(m);
                count++;
            }
            catch (Exception ex) { Log.Error("expire audio " + e.Id, ex); }
        return count;
    }

    /// <summary>Writes one track as a sealed WAV (16 kHz mono) and returns the name kept in <see cref="Track.File"/>.</summary>
    public static string SaveAudio(Meeting m, int trackIndex, float[] samples16kMono)
    {
        var name = $"track{trackIndex}.wav";
        Directory.CreateDirectory(Folder(m.Id));
        Write(Path.Combine(Folder(m.Id), name), Audio.Wav(samples16kMono));
        return name;
    }

    /// <summary>The track's WAV bytes, as Player plays them, or null when its audio is gone.</summary>
    public static byte[]? AudioBytes(Meeting m, int trackIndex)
    {
        if (trackIndex >= m.Tracks.Count || m.Tracks[trackIndex].File is not { Length: > 0 } file) return null;
        var path = Path.Combine(Folder(m.Id), file);
        return File.Exists(path) ? Open(File.ReadAllBytes(path)) : null;
    }

    /// <summary>A saved track as 16 kHz mono samples.</summary>
    public static float[] LoadAudio(Meeting m, string file)
    {
        using var reader = new WaveFileReader(new MemoryStream(Open(File.ReadAllBytes(Path.Combine(Folder(m.Id), file)))));
        var provider = reader.ToSampleProvider();
        var samples = new float[reader.SampleCount];
        var read = 0;
        for (int n; read < samples.Length && (n = provider.Read(samples.AsSpan(read))) > 0;) read += n;
        return samples[..read];
    }

    private static List<MeetingEntry> Entries()
    {
        if (entries != null) return entries;
        try { entries = JsonSerializer.Deserialize<List<MeetingEntry>>(Open(File.ReadAllBytes(IndexFile))); }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException) { }
        // A missing or unreadable index is rebuilt from the meetings that open.
        if (entries == null)
        {
            entries = [];
            foreach (var dir in Directory.Exists(Root) ? Directory.GetDirectories(Root) : [])
                try
                {
                    entries.Add(Entry(Load(Path.GetFileName(dir))));
                }
                catch (Exception ex) when (ex is IOException or CryptographicException or JsonException) { }
        }
        return entries;
    }

    private static MeetingEntry Entry(Meeting m) => new(m.Id, m.Title, m.Started, m.Seconds, m.Customer, m.Project,
        m.Transcript.Count > 0, m.Minutes != null, m.Odoo != null);

    private static void WriteIndex(List<MeetingEntry> list)
    {
        Directory.CreateDirectory(Root);
        Write(IndexFile, JsonSerializer.SerializeToUtf8Bytes(list));
    }

    /// <summary>Sealed, and replaced in one move so a crash never leaves half a file.</summary>
    private static void Write(string path, byte[] plain)
    {
        File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static byte[] Open(byte[] sealedBytes) => ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
}
