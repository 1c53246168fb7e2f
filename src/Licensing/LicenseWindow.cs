using System.Windows;

namespace IxveLix.Licensing;

/// <summary>The activation and licence window.</summary>
sealed class LicenseWindow : Window
{
    public static void Open(bool required) => throw new NotImplementedException();
}
