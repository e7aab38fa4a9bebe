using Xunit;

namespace TalraZo.Serialization.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Placeholder() => Assert.True(true);
    }
}
