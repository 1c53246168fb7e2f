/*
 * Describes downloadable speech models as lists of files, and treats a model as installed once its
 * ready file exists under the models folder.
 */
using System.IO;

namespace IxveLix.Speech;

sealed record ModelFile(string Name, string Url, long Size, string Sha256);

sealed record ModelInfo(
    string Id,
    string Title,
    string Ready,    // the file whose presence means "installed"
    IReadOnlyList<ModelFile> Files,
    string License)
{
    public long Size => Files.Sum(f => f.Size);
    public string ReadyPath => Path.Combine(Paths.Models, Ready);
    public bool Installed => File.Exists(ReadyPath);
}
