namespace IxveLix.Ai;

/// <summary>A test case drafted from a requirement, to be run in the staging system.</summary>
public sealed record TestCase(string Code, string Requirement, string Title,
                              List<string> Steps, string Expected);
