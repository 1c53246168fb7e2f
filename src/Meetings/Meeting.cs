namespace IxveLix.Meetings;

public enum MeetingKind { General, Kickoff, Requirements, Status, Uat, GoLive, Training }
/// <summary>
/// Default ReqStatus is New; Priority and Fit put Unknown last, Side puts it first.
/// </summary>
public enum ReqStatus { New, Changed, Confirmed }
public enum Priority { Must, Should, Could, Unknown }
public enum Fit { Standard, Configuration, Customization, Gap, Unknown }
public enum Side { Unknown, Customer, Us, Partner }
