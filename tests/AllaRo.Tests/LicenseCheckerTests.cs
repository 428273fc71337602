/*
 * Checks that sdaCheck accepts a version for each of three software types when no dongle can be
 * read.
 */
using AllaRo.license;
using AllaRo.plugin;
using Xunit;

namespace Tests
{
    public class LicenseCheckerTests
    {
        // With no dongle the read fails, and sdaCheck leaves the version acceptable.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void SdaCheckAcceptsWhenDongleReadFails(int softwareType)
        {
            // The software type is process-wide, so it is restored in finally for the tests that
            // follow.
            int previous = DaltarelConstants.getSoftwareType();
            DaltarelConstants.setSoftwareType(softwareType);
            try
            {
                Assert.True(LicenseChecker.sdaCheck("9.9.9.9"));
            }
            finally
            {
                DaltarelConstants.setSoftwareType(previous);
            }
        }
    }
}
