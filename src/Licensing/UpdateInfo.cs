namespace IxveLix.Licensing;

/// <summary>ข้อมูลเวอร์ชันสำหรับ in-app update</summary>
public sealed record UpdateInfo(string Version, string Url, long Size, string Notes);
