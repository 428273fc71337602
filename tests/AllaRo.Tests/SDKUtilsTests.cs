/*
 * Tests the helpers used with the native SDK: wide strings passed through unmanaged memory, plane
 * geometry, clip boxes around a slice, signed point-to-plane distance and the file-lock check. The
 * clip box test works through the engine's shared selection, which it clears before and after.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AllaRo.api;
using AllaRo.sdk;
using Xunit;

namespace Tests
{
    public class SDKUtilsTests
    {
        [Fact]
        public void WideStringsRoundTripThroughNativeMemory()
        {
            byte[] bytes = SDKUtils.StringToBytes("Zü");
            // Four little-endian bytes per character, then four zero bytes to end the string: 'Z'
            // is 0x5A and 'ü' is 0xFC.
            Assert.Equal(new byte[] { 0x5A, 0, 0, 0, 0xFC, 0, 0, 0, 0, 0, 0, 0 }, bytes); // UTF-32 on Unix, terminated

            IntPtr native = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            Assert.Equal("Zü", SDKUtils.GetStringFromPtr(native));
            Marshal.FreeHGlobal(native);
            // A null pointer gives an empty string, not null.
            Assert.Equal("", SDKUtils.GetStringFromPtr(IntPtr.Zero));
        }

        [Fact]
        public void PlaneGivesInPlaneAxesForAnyNormal()
        {
            // The normals have lengths 2, 3 and √3, and the last lies along no axis.
            foreach (var n in new[] { new SimpleVector(0, 0, 2), new SimpleVector(0, 3, 0), new SimpleVector(1, 1, 1) })
            {
                var origin = new SimpleVector(1, 2, 3);
                var plane = new SimplePlane(origin, n);
                SimpleVector a = plane.pointAt(15, 0), b = plane.pointAt(0, 15);
                Assert.Equal(0, plane.distanceFromPlane(a), 9);
                Assert.Equal(0, plane.distanceFromPlane(b), 9);
                Assert.Equal(15, a.distanceTo(origin), 9);
                // Two legs of 15 with a hypotenuse of 15√2 show that the two in-plane axes are at
                // right angles.
                Assert.Equal(15 * Math.Sqrt(2), a.distanceTo(b), 9);
                Assert.Equal(4, plane.distanceFromPlane(origin.add(n.multiply(4))), 9);
            }
        }

        [Fact]
        public void ClipBoxAroundSliceSelectsOnlyPointsWithinHalfWidth()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Five points given as x y z only. The slice below sits at z = 5 with width 0.2, so z
            // from 4.9 to 5.1 passes: 4.95, 5.05 and 5 pass, while 4.8 and 5.2 do not.
            File.WriteAllText(path, "5\n0 0 4.8\n1 1 4.95\n2 2 5.05\n3 3 5.2\n1000000 -1000000 5\n");
            var cloud = new PointCloudObject(path, PointCloudObject.FILE_TYPE);
            try
            {
                // The normal (0, 0, 2) is not of unit length, yet the half-width still counts 0.1
                // along Z.
                var slice = new Slice(Guid.NewGuid(), "Top", new double[] { 0, 0, 5 }, new double[] { 0, 0, 2 }, 0.2);
                // The selection belongs to the engine and outlives the test, so it is emptied
                // first.
                XStreamEngine.clearSelectedPoints();
                SDKUtils.activateClipBox(slice, 0, true);
                XStreamEngine.selectAllPoints();

                Assert.Equal(3, XStreamEngine.getSelectedPointsCount());
                double[] positions = new double[9];
                // Positions come three per point, so the x values sit at indexes 0, 3 and 6. The
                // byte buffer is sized at five per point.
                XStreamEngine.getSelectedPoints(positions, new byte[15], null, 0, 3);
                // The point a million units away in x and y still passes, so here only the
                // distance along the normal limits the box.
                Assert.Equal(new double[] { 1, 2, 1000000 }, new[] { positions[0], positions[3], positions[6] });
            }
            finally
            {
                XStreamEngine.clearSelectedPoints();
                cloud.close();
                File.Delete(path);
            }
        }

        [Fact]
        public void PointToPlaneDistanceIsSignedAlongUnitNormalWithScaledOrigin()
        {
            var slice = new Slice(Guid.NewGuid(), "Top", new double[] { 10, 0, 0 }, new double[] { 2, 0, 0 }, 1);
            // The normal becomes (1, 0, 0), and the centre 10 divided by the last argument 10 puts
            // the plane at x = 1. That gives 3 − 1 = 2 and 0 − 1 = −1.
            Assert.Equal(2, SDKUtils.pointToPlaneDistance(slice, 3, 5, 5, 10), 12);
            Assert.Equal(-1, SDKUtils.pointToPlaneDistance(slice, 0, 0, 0, 10), 12);
        }

        [Fact]
        public void FileCountsAsLockedWhileOpenedElsewhereOrMissing()
        {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // A file that does not exist counts as locked.
            Assert.True(SDKUtils.IsFileLocked(file));
            File.WriteAllText(file.FullName, "X,Y,Z\n");
            Assert.False(SDKUtils.IsFileLocked(file));
            // Opened with FileShare.None, so every other open fails while this handle lives.
            using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(SDKUtils.IsFileLocked(file));
            }
            file.Delete();
        }
    }
}
