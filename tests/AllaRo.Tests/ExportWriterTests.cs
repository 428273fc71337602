/*
 * Checks the two export writers against the bytes and text they leave on disk. The LAS test writes
 * the two shared points in two separate batches. It then reads the header fields at their fixed
 * offsets and decodes each 26-byte record with the scale and offset found in that header. The PTS
 * tests compare whole text lines, once under the current culture and once under a culture that
 * writes decimals with a comma. Each test writes to its own random temp file and deletes it at the
 * end.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using AllaRo.api;
using AllaRo.file;
using Xunit;

namespace Tests
{
    public class ExportWriterTests
    {
        /// <summary>
        /// Builds a fresh list on every call, so the LAS test can slice one copy for writing and
        /// walk another for the expected values.
        /// </summary>
        private static List<KPoint> points()
        {
            return new List<KPoint> {
                new KPoint(10.5, -2.25, 3) { r = 255, g = 1, b = 2, intensity = 0, classification = 2 },
                new KPoint(12, 4.5, -1.75) { r = 3, g = 128, b = 4, intensity = 255, classification = 6 },
            };
        }

        private static string tempFile()
        {
            // Only a name is made here; the file itself is created by the writer's FileStream.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        [Fact]
        public void LasWriterWritesHeaderAndPointRecords()
        {
            string file = tempFile();
            var writer = new LASWriter();
            writer.setOutputFile(new FileStream(file, FileMode.Create), 2);
            // Two calls of one point each. The header count of 2 and bounds that span both points
            // show the writer totals over all batches.
            writer.writePoints(points().GetRange(0, 1));
            writer.writePoints(points().GetRange(1, 1));
            writer.close();

            using (var br = new BinaryReader(File.OpenRead(file)))
            {
                Assert.Equal("LASF", new string(br.ReadChars(4)));
                // Offsets follow the LAS 1.2 public header: 94 header size, 96 offset to point
                // data, 104 point format, 105 record length, 107 point count, and from 131 the
                // scales, offsets and bounds. Bytes 100 to 103 are not checked.
                br.BaseStream.Position = 94;
                Assert.Equal(227, br.ReadUInt16()); // header size
                Assert.Equal(227u, br.ReadUInt32()); // offset to points
                br.BaseStream.Position = 104;
                Assert.Equal(2, br.ReadByte()); // point format
                Assert.Equal(26, br.ReadUInt16()); // record length
                Assert.Equal(2u, br.ReadUInt32()); // point count
                br.BaseStream.Position = 131;
                double[] scale = { br.ReadDouble(), br.ReadDouble(), br.ReadDouble() };
                double[] offset = { br.ReadDouble(), br.ReadDouble(), br.ReadDouble() };
                Assert.Equal(new[] { 0.0001, 0.0001, 0.0001 }, scale);
                // The offset equals the first point written, so that point is stored as zeros. The
                // second point's x is stored as (12 − 10.5) / 0.0001 = 15000.
                Assert.Equal(new[] { 10.5, -2.25, 3 }, offset);
                double[] bounds = new double[6];
                for (int i = 0; i < 6; i++) bounds[i] = br.ReadDouble();
                Assert.Equal(new[] { 12, 10.5, 4.5, -2.25, 3, -1.75 }, bounds); // max, min per axis
                // The 227-byte header is followed directly by two records of 26 bytes, 279 bytes
                // in all, so nothing lies between or after them.
                Assert.Equal(227 + 2 * 26, br.BaseStream.Length);

                foreach (KPoint p in points())
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        double expected = axis == 0 ? p.x : axis == 1 ? p.y : p.z;
                        // Decoded as stored × scale + offset and compared to 6 decimals, well
                        // within the 0.0001 step.
                        Assert.Equal(expected, br.ReadInt32() * scale[axis] + offset[axis], 6);
                    }
                    Assert.Equal(p.intensity, br.ReadUInt16());
                    // The return byte, not checked.
                    br.ReadByte();
                    Assert.Equal(p.classification, br.ReadByte());
                    // Four more bytes that are not checked.
                    br.ReadBytes(4);
                    // Colour channels are stored as 16-bit values equal to the 0 to 255 inputs, so
                    // 255 reads back as 255.
                    Assert.Equal(new int[] { p.r, p.g, p.b }, new int[] { br.ReadUInt16(), br.ReadUInt16(), br.ReadUInt16() });
                }
            }
            File.Delete(file);
        }

        [Fact]
        public void PtsWriterWritesCountAndPointLines()
        {
            string file = tempFile();
            var writer = new PTSWriter();
            writer.setOutputFile(new FileStream(file, FileMode.Create), 2);
            writer.writePoints(points());
            writer.close();

            string[] lines = File.ReadAllLines(file);
            // Each line is x y z intensity r g b. Intensity 0 becomes −2048 and 255 becomes 2032,
            // which fits intensity × 16 − 2048. Whole numbers print without a decimal point.
            Assert.Equal(new[] { "2", "10.5 -2.25 3 -2048 255 1 2", "12 4.5 -1.75 2032 3 128 4" }, lines);
            File.Delete(file);
        }

        [Fact]
        public void PtsWriterWritesPointDecimalsUnderCommaCulture()
        {
            CultureInfo before = CultureInfo.CurrentCulture;
            string file = tempFile();
            try
            {
                // In this culture the decimal separator is a comma, so the expected "10.5" and
                // "-2.25" show that the writer formats numbers independently of the current
                // culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var writer = new PTSWriter();
                writer.setOutputFile(new FileStream(file, FileMode.Create), 2);
                writer.writePoints(points());
                writer.close();
            }
            finally
            {
                // Restored in finally so that a failure does not leave later tests running under
                // the comma culture.
                CultureInfo.CurrentCulture = before;
            }

            Assert.Equal("10.5 -2.25 3 -2048 255 1 2", File.ReadAllLines(file)[1]);
            File.Delete(file);
        }
    }
}
