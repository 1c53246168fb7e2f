namespace IxveLix.Integrations
{
    /// <summary>id 與顯示名稱配對。</summary>
    public sealed record OdooRecord(int Id, string Name);
}
