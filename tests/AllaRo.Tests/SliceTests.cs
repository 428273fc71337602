using System;
using AllaRo.api;
using Xunit;

namespace Tests
{
    public class SliceTests
    {
        [Fact]
        public void MovingSliceKeepsPreviousOriginAndNormal()
        {
            double[] origin = { 1, 2, 3 };
            double[] normal = { 0, 0, 1 };
            var slice = new Slice(Guid.NewGuid(), "Top", origin, normal, 0.5);
            origin[0] = 9; // the live array moves the slice, not its previous copy
            Assert.Equal(new double[] { 9, 2, 3 }, slice.getOrigin());
            Assert.Equal(new double[] { 1, 2, 3 }, slice.getPreviousOrigin());

            slice.setOrigin(new double[] { 4, 5, 6 });
            slice.setOrigin(new double[] { 7, 8, 9 });
            slice.setNormal(new double[] { 1, 0, 0 });
            Assert.Equal(new double[] { 7, 8, 9 }, slice.getOrigin());
            Assert.Equal(new double[] { 4, 5, 6 }, slice.getPreviousOrigin());
            Assert.Equal(new double[] { 1, 0, 0 }, slice.getNormal());
            Assert.Equal(new double[] { 0, 0, 1 }, slice.getPreviousNormal());
        }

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
