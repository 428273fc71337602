/*
 * Checks that a point survives the byte encoding with its position and its five byte fields, and
 * that the raw distance is the squared Euclidean one.
 */
using AllaRo.api;
using Xunit;

namespace Tests
{
    public class KPointTests
    {
        [Fact]
        public void ByteArrayRoundTripKeepsPositionColourAndClass()
        {
            var p = new KPoint(101.25, 199.5, 300.125) { r = 250, g = 7, b = 128, intensity = 200, classification = 9 };
            // A 3-byte lead, then exactly 17 bytes for the record, so any write past the record
            // would throw.
            byte[] data = new byte[3 + 17];
            p.toByteArray(data, 3, 100, 200, 300, 1000);

            var back = new KPoint();
            back.fromByteArray(data, 3, 100, 200, 300, 1000);
            Assert.Equal(new[] { 101.25, 199.5, 300.125 }, new[] { back.x, back.y, back.z });
            Assert.Equal(new byte[] { 250, 7, 128, 200, 9 }, new[] { back.r, back.g, back.b, back.intensity, back.classification });
        }

        [Fact]
        public void DistanceIsEuclidean()
        {
            var a = new KPoint(1, 2, 3);
            var b = new KPoint(4, 6, 3);
            // The differences are (3, 4, 0). The raw distance is 9 + 16 = 25, and the distance is
            // its root, 5.
            Assert.Equal(25, KPoint.getDistanceRaw(a, b));
            Assert.Equal(5, KPoint.getDistance(a, b));
        }
    }
}
