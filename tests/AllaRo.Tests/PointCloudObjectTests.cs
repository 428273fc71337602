/*
 * Loads small clouds from text files made of a count line and "x y z intensity r g b" lines. It
 * checks the count, origin and radius of a valid cloud and the zero values left by an unreadable
 * one.
 */
using System;
using System.IO;
using AllaRo.api;
using Xunit;

namespace Tests
{
    public class PointCloudObjectTests
    {
        private static string writeCloud(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vpc");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LoadsCloudWithCountOriginAndRadiusFromBox()
        {
            string path = writeCloud("3\n0 0 0 0 255 0 0\n10 4 2 0 0 255 0\n5 1 1 0 0 0 255\n");
            PointCloudObject cloud = new PointCloudObject(path, PointCloudObject.FILE_TYPE);
            try
            {
                Assert.True(cloud.isValid());
                Assert.Equal(3, cloud.getPointCount());
                // The box runs from (0, 0, 0) to (10, 4, 2), and the origin is its middle.
                Assert.Equal(new double[] { 5, 2, 1 }, cloud.getOrigin());
                // Half the box diagonal: √(10² + 4² + 2²) / 2 = √120 / 2 ≈ 5.477.
                Assert.Equal(Math.Sqrt(100 + 16 + 4) / 2, cloud.getRadius(), 9);
            }
            finally
            {
                cloud.close();
                File.Delete(path);
            }
        }

        [Fact]
        public void UnreadableCloudStaysInvalid()
        {
            string path = writeCloud("not a cloud\n");
            PointCloudObject cloud = new PointCloudObject(path, PointCloudObject.FILE_TYPE);
            // The file is deleted at once, so the queries below run only on what the failed load
            // left behind.
            File.Delete(path);
            Assert.False(cloud.isValid());
            Assert.Equal(0, cloud.getPointCount());
            Assert.Equal(0, cloud.getRadius());
        }
    }
}
