/*
 * Three install scopes; None, listed first, is the enum's default value.
 */
namespace IxveLix.Licensing;

public enum InstallKind { None, CurrentUser, AllUsers }
