namespace IxveLix.Tests;

public class CoreTests
{
    [Fact]
    public void DataFolderIsTheTestFolder() => Assert.StartsWith(TestData.Root, Paths.Local);
}
