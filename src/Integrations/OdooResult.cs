namespace IxveLix.Integrations
{
    /// <summary>發布結果；含兩條對應表數量。</summary>
    public sealed record OdooResult(
        int MeetingId,
        string Url,
        string PortalUrl,
        int Tasks,
        int Requirements,
        bool Module);
}
