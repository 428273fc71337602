using Xunit;

namespace Tests
{
    [Collection("Eto")]
    public class SmokeTests
    {
        [Fact]
        public void EtoRuns()
        {
            Assert.NotNull(AllaRo.Properties.Language.plane_from_slice);
            Assert.NotNull(Eto.Forms.Application.Instance);
        }
    }
}
