/*
 * Checks the plane shader's per-view enabled flags and what reset restores.
 */
using System.Drawing;
using AllaRo.api;
using Xunit;

namespace Tests
{
    public class PlaneShaderTests
    {
        [Fact]
        public void EnabledStateIsPerKnownView()
        {
            var shader = new PlaneShader();
            Assert.False(shader.isEnabled("0"));

            shader.setEnabled("0", true);
            shader.setEnabled("1", true);
            // Switched off again, because a view's flag follows its latest setting.
            shader.setEnabled("1", false);
            Assert.True(shader.isEnabled("0"));
            Assert.False(shader.isEnabled("1"));

            // enableAll changes only views that were already set. "2" was never set, so it stays
            // off.
            shader.enableAll(true);
            Assert.True(shader.isEnabled("1"));
            Assert.False(shader.isEnabled("2"));
        }

        [Fact]
        public void ResetRestoresSettingsButKeepsEnabledViews()
        {
            var shader = new PlaneShader();
            double[] direction = { 1, 0, 0 };
            shader.Direction = direction;
            direction[0] = 5; // copied in, not kept
            shader.Center = new double[] { 1, 2, 3 };
            shader.Distance = 3;
            shader.Blend = 10;
            shader.Color_1 = Color.White;
            shader.setEnabled("0", true);
            // The setter copied the array, so the change to direction[0] does not show.
            Assert.Equal(new double[] { 1, 0, 0 }, shader.Direction);

            // Reset restores direction (0, 0, 1), a centre at the origin, distance 10, blend 50
            // and opaque red, but keeps the enabled views.
            shader.reset();
            Assert.Equal(new double[] { 0, 0, 1 }, shader.Direction);
            Assert.Equal(new double[] { 0, 0, 0 }, shader.Center);
            Assert.Equal(10, shader.Distance);
            Assert.Equal(50, shader.Blend);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), shader.Color_1);
            Assert.True(shader.isEnabled("0"));
        }
    }
}
