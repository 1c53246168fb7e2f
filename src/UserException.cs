namespace IxveLix;

/// <summary>A failure whose message is written for the user and is shown as it is.</summary>
public sealed class UserException(string message, Exception? inner = null) : Exception(message, inner);
