namespace Kiln.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Placeholder() => Assert.True(true);
}
