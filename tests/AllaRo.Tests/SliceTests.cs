/*
 * Checks that a slice's step equals its width as built, and that setupDefaults sets both to 1.
 */
using System;
using AllaRo.api;
using Xunit;

namespace Tests
{
    public class SliceTests
    {
        [Fact]
        public void StepFollowsWidthUntilDefaultsApplied()
        {
            var slice = new Slice(Guid.NewGuid(), "Top", new double[] { 0, 0, 0 }, new double[] { 0, 0, 1 }, 0.25);
            Assert.Equal(0.25, slice.getStep());

            slice.setupDefaults();
            Assert.Equal(1, slice.getWidth());
            Assert.Equal(1, slice.getStep());
        }
    }
}
