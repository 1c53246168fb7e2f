using System.Text.Json;

namespace IxveLix;

/// <summary>The user's choices, kept as settings.json in the data folder.</summary>
public sealed class Settings
{
    /// <summary>"th" or "en".</summary>
    public string Language { get; set; } = "th";
    public string Author { get; set; } = "";
    public string Company { get; set; } = "";
    public SpeechEngine Engine { get; set; }
    public bool UseGpu { get; set; } = true;
    public string Glossary { get; set; } = "";
    /// <summary>0 = never delete the audio.</summary>
    public int KeepAudioDays { get; set; } = 90;
    /// <summary>Empty = the standard notice.</summary>
    public string ConsentText { get; set; } = "";
    /// <summary>Sealed by <see cref="Secret"/>, as are the other keys.</summary>
    public string? AiKey { get; set; }
    public string AiModel { get; set; } = "claude-sonnet-5-5";
    public bool AiConsent { get; set; }
    public string? ElevenLabsKey { get; set; }
    public string? AzureKey { get; set; }
    /// <summary>An Azure region, or a whole endpoint address.</summary>
    public string AzureRegion { get; set; } = "southeastasia";
    public string OdooUrl { get; set; } = "";
    public string OdooDb { get; set; } = "";
    public string OdooUser { get; set; } = "";
    public string? OdooKey { get; set; }
    /// <summary>Null = the Windows default microphone.</summary>
    public string? MicDevice { get; set; }
    public bool RecordSystem { get; set; }
    public double ListWidth { get; set; } = 300;

    private static readonly JsonSerializerOptions json = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(Paths.Local, "settings.json");
    private static Settings? current;

    public static Settings Current => current ??= Load();

    private static Settings Load()
    {
        // A missing or unreadable file starts from the defaults.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, json));
}
