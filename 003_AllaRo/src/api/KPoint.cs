/*
 * Holds one point's coordinates, colours, intensity, classification and index, measures distances
 * between points, and packs a point into a 17-byte record or reads one back. The record keeps
 * coordinates as 32-bit integers relative to a minimum corner times a multiplier, so reading needs
 * the same minimums and multiplier used when writing.
 */
using System;
using System.Text;

namespace AllaRo.api {
    /// <summary>
    /// KPoints are the basic data container for points. They can be packed into and
    /// read back from byte arrays.
    /// </summary>

    public class KPoint {
        static readonly Object o = new Object();

        public double x;
        public double y;
        public double z;
        public byte r;
        public byte g;
        public byte b;
        public byte intensity;
        public byte classification;
        /// <summary>
        /// index is not packed into the record, so it is lost in a toByteArray and fromByteArray
        /// round trip.
        /// </summary>
        public int index;

        public KPoint() { }

        public KPoint(double x, double y, double z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static double getDistance(KPoint source, KPoint point) {
            return Math.Sqrt(getDistanceRaw(source, point));
        }

        /// <summary>
        /// Squared distance without the square root, enough for comparing distances; from (0,0,0)
        /// to (3,4,0) it gives 25 and getDistance gives 5.
        /// </summary>
        public static double getDistanceRaw(KPoint source, KPoint point) {
            return ((source.x - point.x) * (source.x - point.x) + (source.y - point.y) * (source.y - point.y) + (source.z - point.z) * (source.z - point.z));
        }

        public override string ToString() {
            return (this.x + " " + this.y + " " + this.z + " " + (this.r & 0xFF) + " " + (this.g & 0xFF) + " " + (this.b & 0xFF) + " " + (this.intensity & 0xFF));
        }

        /// <summary>
        /// Writes 17 bytes from offset, so the array must have room up to offset+16; the cast
        /// truncates toward zero, so x=10.25, minx=10, multiplier=1000 stores 250.
        /// </summary>
        public void toByteArray(byte[] array, int offset, double minx, double miny, double minz, double multiplier) {
            Array.Copy(BitConverter.GetBytes((int)((x - minx) * multiplier)), 0, array, offset, 4);
            Array.Copy(BitConverter.GetBytes((int)((y - miny) * multiplier)), 0, array, offset+4, 4);
            Array.Copy(BitConverter.GetBytes((int)((z - minz) * multiplier)), 0, array, offset+8, 4);
            array[offset + 12] = r;
            array[offset + 13] = g;
            array[offset + 14] = b;
            array[offset + 15] = intensity;
            array[offset + 16] = classification;
        }

        /// <summary>
        /// Reverses toByteArray to within 1/multiplier: 250/1000+10 gives 10.25 again.
        /// </summary>
        public void fromByteArray(byte[] dat, int offset, double minx, double miny, double minz, double multiplier) {
            this.x = (BitConverter.ToInt32(dat, offset) / multiplier) + minx;
            this.y = (BitConverter.ToInt32(dat, offset + 4) / multiplier) + miny;
            this.z = (BitConverter.ToInt32(dat, offset + 8) / multiplier) + minz;
            this.r = dat[offset + 12];
            this.g = dat[offset + 13];
            this.b = dat[offset + 14];
            this.intensity = dat[offset + 15];
            this.classification = dat[offset + 16];
        }
    }
}
