namespace Kiln.Core.Tests;

public class NetTests
{
    [Fact]
    public async Task DataFetchesFromTheFirstCandidateThatAnswers()
    {
        using var server = new LocalServer().Add("/ok", "hello");
        var bytes = await Net.data([server.Url("/missing"), server.Url("/ok")]);
        Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(bytes));
    }
}
