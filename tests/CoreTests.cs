/*
 * Checks three shared services by their visible results: text lookups through L.T and L.F with
 * L.English on and off, the settings file written by Settings.Save with keys sealed by Secret, and
 * the user message Errors.Describe gives for each kind of exception. The tests belong to the
 * Serial collection, defined just above with parallel runs turned off, because they flip L.English
 * and rewrite the shared settings file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Anthropic.Exceptions;
using IxveLix.Integrations;

namespace IxveLix.Tests;

/// <summary>Tests that change process-wide state (the language, the sealing key) run alone.</summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public class SerialCollection;

[Collection("Serial")]
public class CoreTests
{
    [Fact]
    public void TextFollowsTheLanguage()
    {
        // The finally block puts L.English back to false even when an assertion fails, so later
        // tests start from the Thai default.
        try
        {
            L.English = true;
            Assert.Equal("Save", L.T("บันทึก"));
            // A source string with no English pair is expected back unchanged rather than empty.
            Assert.Equal("ข้อความที่ไม่มีคู่", L.T("ข้อความที่ไม่มีคู่"));
            Assert.Equal("Speaker 3", L.F("ผู้พูด {0}", 3));
            Assert.Equal("Activated — ACME", L.F("เปิดใช้งานแล้ว — {0}", "ACME"));
            L.English = false;
            Assert.Equal("บันทึก", L.T("บันทึก"));
        }
        finally { L.English = false; }
    }

    [Fact]
    public void SettingsKeepKeysSealed()
    {
        // Settings.Current is one shared instance; the test changes it in place and Save writes
        // that instance to disk.
        var s = Settings.Current;
        s.Company = "Contoso";
        s.OdooKey = Secret.Seal("odoo-secret-key");
        Settings.Save();

        // The raw file is read so the check proves the plain key text never reaches disk.
        var text = File.ReadAllText(Path.Combine(Paths.Local, "settings.json"));
        Assert.DoesNotContain("odoo-secret-key", text);
        // Deserializing the file text on its own, apart from Settings.Current, shows the sealed
        // value survives a full round trip.
        var back = JsonSerializer.Deserialize<Settings>(text)!;
        Assert.Equal("Contoso", back.Company);
        Assert.Equal("odoo-secret-key", Secret.Open(back.OdooKey));
        // Open is expected to return null, not throw, for both empty input and text that was never
        // sealed.
        Assert.Null(Secret.Open(""));
        Assert.Null(Secret.Open("not sealed"));
    }

    [Fact]
    public void ErrorsAreToldApart()
    {
        Assert.Equal("ตรวจแล้ว", Errors.Describe(new UserException("ตรวจแล้ว")));
        Assert.Equal("เปิดข้อมูลการประชุมไม่ได้ — ไฟล์ถูกสร้างโดยผู้ใช้ Windows คนอื่น", Errors.Describe(new CryptographicException()));
        Assert.Equal("ไม่มีสิทธิ์เขียนไฟล์นี้", Errors.Describe(new UnauthorizedAccessException()));
        // For IOException the exception's own message, here "busy", is appended after a fixed
        // prefix.
        Assert.Equal("อ่านหรือเขียนไฟล์ไม่ได้: busy", Errors.Describe(new IOException("busy")));
        Assert.Equal("เชื่อมต่ออินเทอร์เน็ตไม่ได้ — ตรวจการเชื่อมต่อแล้วลองใหม่", Errors.Describe(new HttpRequestException("no route")));
        Assert.Equal("Odoo ตอบกลับข้อผิดพลาด odoo.exceptions.AccessError: denied",
            Errors.Describe(new OdooException("denied", "odoo.exceptions.AccessError")));
        // The 401 status is carried both on the inner HttpRequestException and on the SDK
        // exception's StatusCode.
        var refused = new HttpRequestException("401", null, System.Net.HttpStatusCode.Unauthorized);
        Assert.Equal("Anthropic ไม่รับ API key นี้ — ตรวจ key ในหน้าตั้งค่า", Errors.Describe(new AnthropicUnauthorizedException(refused) { StatusCode = System.Net.HttpStatusCode.Unauthorized, ResponseBody = "" }));
        // Any exception type without its own case falls through to a generic prefix followed by
        // its message.
        Assert.Equal("เกิดข้อผิดพลาด: odd", Errors.Describe(new InvalidOperationException("odd")));
    }
}
