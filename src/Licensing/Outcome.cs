namespace IxveLix.Licensing;

/// <summary>ผลลัพธ์การดำเนินการ</summary>
public sealed record Outcome(bool Ok, string Message);
