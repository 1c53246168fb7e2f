/*
 * Four license states; Licensed, listed first, is the enum's default value.
 */
namespace IxveLix.Licensing;

public enum LicenseStatus { Licensed, Trial, TrialEnded, Expired }
