namespace IxveLix.Licensing;

/// <summary>ผลการตรวจใบอนุญาต + ข้อมูลผู้รับ</summary>
public sealed record LicenseInfo(string Sn, string Machine, string Licensee, int Seats, DateOnly? Expires);
