using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace IxveLix.Tests;

/// <summary>Points the program's data folder and the sealing key at a fresh temporary folder before any test runs.</summary>
static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixvelix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        ProtectedData.KeyFile = Path.Combine(Root, "user.key");
    }
}
