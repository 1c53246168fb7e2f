using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IxveLix.Licensing;

/// <summary>The trial, the activated licence and the update check.</summary>
public static class License
{
    /// <summary>The vendor's server: activation, the licence check, the update information and its downloads.</summary>
    internal const string Host = "garnotra.example";
    const string Api = $"https://{Host}/api/meeting/";
    /// <summary>Where an SN is bought.</summary>
    internal const string BuyUrl = $"https://{Host}/software/meeting";
    /// <summary>Where another computer turns an SN and a machine id into a licence file.</summary>
    internal const string OfflineUrl = $"https://{Host}/activate";
    internal const int TrialDays = 30;

    /// <summary>
    /// The public half of the key that signs every licence (ECDSA P-256, SubjectPublicKeyInfo). The
    /// vendor's key is not available: this one was made for the placeholder and its private half was
    /// thrown away at once, so no licence passes until the vendor's own public key is put here.
    /// </summary>
    static readonly byte[] VendorKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEx8abhSs3YQhaRu3VJ+8YaYsE+mg+f9a5Z5F1QPA3fHAcEIZStNtXJ/p4qfO2yDi2736NhM3XOwX0BpFt3IGsxg==");

    /// <summary>The first start's date (UTC, yyyy-MM-dd), written when it is missing.</summary>
    internal static string TrialFile => Path.Combine(Paths.Local, "trial");
    /// <summary>The signed licence as the vendor issued it; checked again on every read.</summary>
    static string LicenseFile => Path.Combine(Paths.Local, "license.lic");

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    static readonly Version running = typeof(License).Assembly.GetName().Version!;
    static readonly Regex snFormat = new(@"^MA(-[A-Z0-9]{5}){4}$");

    /// <summary>Raised when the status or <see cref="Newer"/> changes; may be raised off the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>This computer's id, which a licence names: a hash of Windows' machine GUID.</summary>
    public static string MachineId { get; } = string.Join('-', Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        (OperatingSystem.IsWindows() ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string : null)
        ?? Environment.MachineName)), 0, 8).Chunk(4).Select(c => new string(c)));

    /// <summary>The licence of this computer, or null: only a stored licence that the vendor signed for this machine id counts.</summary>
    public static LicenseInfo? Info => File.Exists(LicenseFile) && Verify(File.ReadAllText(LicenseFile)) is { } info && info.Machine == MachineId ? info : null;

    public static LicenseStatus Status => Info is { } info
        ? info.Expires < Today ? LicenseStatus.Expired : LicenseStatus.Licensed
        : TrialDaysLeft > 0 ? LicenseStatus.Trial : LicenseStatus.TrialEnded;

    /// <summary>
    /// Whole days left of the trial, counted from the first start kept under Paths.Local. A start
    /// after today (a clock set back, an edited file) or one that cannot be read ends the trial.
    /// </summary>
    public static int TrialDaysLeft
    {
        get
        {
            if (!File.Exists(TrialFile)) File.WriteAllText(TrialFile, Today.ToString("O", CultureInfo.InvariantCulture));
            if (!DateOnly.TryParseExact(File.ReadAllText(TrialFile).Trim(), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                || start > Today) return 0;
            return Math.Max(0, TrialDays - (Today.DayNumber - start.DayNumber));
        }
    }

    public static string Summary => Status switch
    {
        LicenseStatus.Licensed => L.F("เปิดใช้งานแล้ว — {0}", Info?.Licensee),
        LicenseStatus.Trial => L.F("ทดลองใช้ — เหลือ {0} วัน", TrialDaysLeft),
        LicenseStatus.Expired => L.T("ไลเซนส์หมดอายุ — ต่ออายุเพื่อใช้งานต่อ"),
        _ => L.T("หมดช่วงทดลองใช้ — ใส่ SN เพื่อใช้งานต่อ"),
    };

    /// <summary>Non-null after a check found a later build.</summary>
    public static UpdateInfo? Newer { get; private set; }

    /// <summary>Why recording, importing and transcribing must not start, or null when they may.</summary>
    public static string? Blocked() => Status switch
    {
        LicenseStatus.TrialEnded => L.T("หมดช่วงทดลองใช้ 30 วันแล้ว — ใส่ SN เพื่ออัดและถอดเสียงการประชุมใหม่ต่อ (เปิดดูและส่งออกการประชุมเดิมได้ตามปกติ)"),
        LicenseStatus.Expired => L.T("ไลเซนส์หมดอายุ — ต่ออายุ SN เพื่ออัดและถอดเสียงการประชุมใหม่ต่อ (เปิดดูและส่งออกการประชุมเดิมได้ตามปกติ)"),
        _ => null,
    };

    /// <summary>Activates this computer: the vendor's server answers an SN and machine id with a signed licence.</summary>
    public static async Task<Outcome> ActivateAsync(string sn)
    {
        sn = sn.Trim().ToUpperInvariant();
        if (!snFormat.IsMatch(sn)) return new(false, L.T("SN ไม่ถูกต้อง — ตรวจตัวอักษรอีกครั้ง (รูปแบบ MA-XXXXX-XXXXX-XXXXX-XXXXX)"));
        try
        {
            var (status, text) = await PostAsync("activate", new { sn, machine = MachineId, version = running.ToString(3) });
            return status == HttpStatusCode.OK ? Keep(text) : new(false, L.F("เปิดใช้งานไม่สำเร็จ ({0})", text));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, L.T("ติดต่อ garnotra.example ไม่ได้ — ตรวจสอบอินเทอร์เน็ต หรือใช้การเปิดใช้งานแบบออฟไลน์"));
        }
    }

    /// <summary>Offline activation: a licence file that another computer fetched for this machine id.</summary>
    public static Outcome ActivateFile(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(false, L.F("เปิดไฟล์ไม่ได้\n{0}", ex.Message)); }
        return Keep(text);
    }

    /// <summary>Frees the SN at the vendor's server, then forgets the licence here.</summary>
    public static async Task<Outcome> DeactivateAsync()
    {
        if (Info is not { } info) return new(true, "");
        try
        {
            var (status, text) = await PostAsync("deactivate", new { sn = info.Sn, machine = MachineId });
            if (status != HttpStatusCode.OK) return new(false, L.F("{0} ตอบกลับข้อผิดพลาด {1}: {2}", Host, (int)status, text));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(false, L.T("เชื่อมต่ออินเทอร์เน็ตไม่ได้ — ตรวจการเชื่อมต่อแล้วลองใหม่"));
        }
        File.Delete(LicenseFile);
        Changed?.Invoke();
        return new(true, L.T("ยกเลิกการใช้งานบนเครื่องนี้แล้ว — นำ SN ไปเปิดใช้งานบนเครื่องอื่นได้"));
    }

    /// <summary>Reads the vendor's update information into <see cref="Newer"/>; a server that cannot be reached means no update.</summary>
    public static async Task CheckForUpdateAsync()
    {
        UpdateInfo? found = null;
        try
        {
            var info = await http.GetFromJsonAsync<UpdateInfo>(Api + "update", json);
            if (info != null && Version.TryParse(info.Version, out var v) && v > running) found = info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
        if (found == Newer) return;
        Newer = found;
        Changed?.Invoke();
    }

    /// <summary>
    /// After start-up: asks the vendor's server whether the activated licence still holds, and
    /// forgets one that the server revoked (403 with the reason); then looks for an update. Offline,
    /// the licence stays as it is.
    /// </summary>
    public static async Task BackgroundAsync(Action<string, string?, Action?> report, Action openActivation)
    {
        if (Info is { } info)
            try
            {
                var (status, text) = await PostAsync("check", new { sn = info.Sn, machine = MachineId, version = running.ToString(3) });
                if (status == HttpStatusCode.Forbidden)
                {
                    File.Delete(LicenseFile);
                    Changed?.Invoke();
                    report(L.F("ไลเซนส์ใช้งานไม่ได้แล้ว: {0}", text), L.T("ดูรายละเอียด"), openActivation);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        await CheckForUpdateAsync();
    }

    public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>The server's answer: the licence on success, otherwise the reason it gave (its status code when it gave none).</summary>
    static async Task<(HttpStatusCode Status, string Text)> PostAsync(string what, object body)
    {
        using var reply = await http.PostAsJsonAsync(Api + what, body, json);
        var text = await reply.Content.ReadAsStringAsync();
        return (reply.StatusCode, text.Length > 0 ? text : ((int)reply.StatusCode).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Stores a licence that the vendor signed for this computer and that has not expired.</summary>
    static Outcome Keep(string text)
    {
        if (Verify(text) is not { } info) return new(false, L.T("ไฟล์หรือข้อมูลไลเซนส์ไม่ถูกต้อง"));
        if (info.Machine != MachineId) return new(false, L.F("ไลเซนส์นี้ออกให้เครื่องอื่น (รหัสเครื่อง {0}) — รหัสเครื่องนี้คือ {1}", info.Machine, MachineId));
        if (info.Expires < Today) return new(false, L.F("SN {0} ใช้ได้ถึง {1} — ต่ออายุแล้วกด \"เปิดใช้งาน\" อีกครั้ง หรือใส่ SN ใหม่", info.Sn, info.Expires));
        File.WriteAllText(LicenseFile, text);
        Changed?.Invoke();
        return new(true, L.F("เปิดใช้งานแล้ว — {0}", info.Licensee));
    }

    /// <summary>
    /// A licence is JSON: "license", the base64 of the LicenseInfo as JSON, and "signature", the
    /// vendor's ECDSA P-256 / SHA-256 signature of those bytes. Null unless the signature holds.
    /// </summary>
    static LicenseInfo? Verify(string text)
    {
        try
        {
            if (JsonSerializer.Deserialize<Signed>(text, json) is not { License: { } license, Signature: { } signature }) return null;
            var data = Convert.FromBase64String(license);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(VendorKey, out _);
            return key.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256)
                ? JsonSerializer.Deserialize<LicenseInfo>(data, json) : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    sealed record Signed(string? License, string? Signature);
}
