using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxveLix.Licensing;
using License = IxveLix.Licensing.License;

namespace IxveLix.Tests;

/// <summary>
/// Every test of the licence is in this class, so none runs beside another. The licence keeps no
/// state in memory: it reads the files under Paths.Local on each use, so each test writes the
/// stored state it needs before it starts, and the order of the tests does not matter.
/// </summary>
public class LicenseTests
{
    [Fact]
    public void FreshDataFolderIsInThirtyDayTrial()
    {
        File.Delete(License.TrialFile);

        Assert.Equal(LicenseStatus.Trial, License.Status);
        Assert.Equal(30, License.TrialDaysLeft);
        Assert.Null(License.Blocked());
        // The first start is kept, and read back as the same day.
        Assert.True(File.Exists(License.TrialFile));
        Assert.Equal(30, License.TrialDaysLeft);
    }

    [Theory]
    [InlineData(-30)]    // the 31st day
    [InlineData(1)]      // a start after today: a clock set back or an edited file
    public void TrialEndsAndBlocksRecording(int days)
    {
        File.WriteAllText(License.TrialFile, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(days).ToString("O"));

        Assert.Equal(LicenseStatus.TrialEnded, License.Status);
        Assert.Equal(0, License.TrialDaysLeft);
        Assert.Equal(L.T("หมดช่วงทดลองใช้ 30 วันแล้ว — ใส่ SN เพื่ออัดและถอดเสียงการประชุมใหม่ต่อ (เปิดดูและส่งออกการประชุมเดิมได้ตามปกติ)"), License.Blocked());
    }

    [Fact]
    public void LastTrialDayStillRecords()
    {
        File.WriteAllText(License.TrialFile, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-29).ToString("O"));

        Assert.Equal(1, License.TrialDaysLeft);
        Assert.Null(License.Blocked());
    }

    [Fact]
    public async Task MalformedSnIsRefusedBeforeAnyRequest()
    {
        // Asking the server would end in "cannot reach" here; the format's text shows no request was made.
        var outcome = await License.ActivateAsync("MA-ABCDE-12345-ABCDE");

        Assert.False(outcome.Ok);
        Assert.Equal(L.T("SN ไม่ถูกต้อง — ตรวจตัวอักษรอีกครั้ง (รูปแบบ MA-XXXXX-XXXXX-XXXXX-XXXXX)"), outcome.Message);
    }

    [Fact]
    public void LicenseFileNotSignedByTheVendorIsRefused()
    {
        // A well-formed licence for this computer, signed with a key of the test's own.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = JsonSerializer.SerializeToUtf8Bytes(new LicenseInfo("MA-ABCDE-12345-ABCDE-12345", License.MachineId, "Test", 1, null),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var file = Path.Combine(TestData.Root, "other-key.lic");
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            license = Convert.ToBase64String(data),
            signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256)),
        }));

        var outcome = License.ActivateFile(file);

        Assert.False(outcome.Ok);
        Assert.Equal(L.T("ไฟล์หรือข้อมูลไลเซนส์ไม่ถูกต้อง"), outcome.Message);
        Assert.Null(License.Info);
        Assert.NotEqual(LicenseStatus.Licensed, License.Status);
    }

    [Fact]
    public void LicenseFileThatIsNotALicenceIsRefused()
    {
        var file = Path.Combine(TestData.Root, "garbage.lic");
        File.WriteAllText(file, "not a licence");

        Assert.Equal(L.T("ไฟล์หรือข้อมูลไลเซนส์ไม่ถูกต้อง"), License.ActivateFile(file).Message);
        Assert.StartsWith(L.F("เปิดไฟล์ไม่ได้\n{0}", ""), License.ActivateFile(Path.Combine(TestData.Root, "missing.lic")).Message);
    }

    [Theory]
    [InlineData("https://elsewhere.example/setup.exe")]
    [InlineData("https://garnotra.example@elsewhere.example/setup.exe")]   // the vendor's name as user info
    [InlineData("http://garnotra.example/setup.exe")]                      // not encrypted
    public async Task DownloadOffTheVendorsHostIsRefused(string url)
    {
        var ex = await Assert.ThrowsAsync<UserException>(() =>
            Updater.DownloadAsync(new UpdateInfo("99.0.0", url, 1000, ""), new Progress<double>()));

        Assert.Equal(L.F("ที่อยู่ดาวน์โหลดไม่ใช่ของ garnotra.example: {0}", url), ex.Message);
    }
}
