namespace IxveLix;

/// <summary>Where the program keeps its data: one folder of the user's local application data.</summary>
public static class Paths
{
    public static string Local { get; } = Folder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveLix"));

    /// <summary>The speech models.</summary>
    public static string Models { get; } = Folder(Path.Combine(Local, "models"));

    private static string Folder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
