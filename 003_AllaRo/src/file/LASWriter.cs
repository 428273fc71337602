/*
 * Writes a LAS 1.2 file with point format 2 in three stages that must run in order. setOutputFile
 * moves the stream to byte 227 so point records follow the space kept for the header, writePoints
 * appends 26-byte records while keeping count, bounds and offset, and close goes back to byte 0 to
 * write the header, whose count, offset and bounds are only known after the last point.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime;
using AllaRo.api;

namespace AllaRo.file {
    public class LASWriter : WriterInterface {

        private FileStream outputFile;
        private int counter = 0;

        private double[] bounds = new double[6];
        private double[] offset = new double[3];
        /// <summary>
        /// Coordinates are stored in units of 1/scale, 0.0001 here, and the header writes 1/scale
        /// as each axis scale factor.
        /// </summary>
        private double scale = 10000;
        private BinaryWriter bw;

        public void close() {
            writeHeader();
            bw.Close();
            outputFile.Close();
        }

        public void setOutputFile(FileStream file, long pointCount) {
            this.outputFile = file;
            this.counter = 0;
            // Bounds start at the opposite extremes so the first point replaces them; with no
            // points the header gets these sentinel values.
            this.bounds[0] = double.MaxValue;
            this.bounds[1] = double.MaxValue;
            this.bounds[2] = double.MaxValue;
            this.bounds[3] = double.MinValue;
            this.bounds[4] = double.MinValue;
            this.bounds[5] = double.MinValue;
            this.outputFile.Position = 227;
            this.bw = new BinaryWriter(outputFile);
        }

        public void writePoints(List<KPoint> points) {
            foreach (KPoint kp in points) {
                // The first point written after setOutputFile becomes the offset, so every stored
                // coordinate is relative to it; with a first x of 500 a later x of 500.12345 is
                // stored as 1234. Values must stay within about 214,748 units of that point to fit
                // an Int32 at this scale.
                if (this.counter == 0) {
                    this.offset[0] = kp.x;
                    this.offset[1] = kp.y;
                    this.offset[2] = kp.z;
                }
                // Each record is 26 bytes: three Int32 coordinates, UInt16 intensity, four single
                // bytes, UInt16 source ID and UInt16 red, green and blue; pdrl in the header must
                // match.
                bw.Write((int)((kp.x - this.offset[0]) * this.scale));
                bw.Write((int)((kp.y - this.offset[1]) * this.scale));
                bw.Write((int)((kp.z - this.offset[2]) * this.scale));
                bw.Write((UInt16)(kp.intensity & 0xFF));
                bw.Write((byte)0); // return number
                bw.Write(kp.classification); // class
                bw.Write((byte)0); // angle rank
                bw.Write((byte)0); // user data
                bw.Write((UInt16)0); // source ID
                bw.Write((UInt16)(kp.r & 0xFF));
                bw.Write((UInt16)(kp.g & 0xFF));
                bw.Write((UInt16)(kp.b & 0xFF));

                this.bounds[0] = Math.Min(bounds[0], kp.x);
                this.bounds[1] = Math.Min(bounds[1], kp.y);
                this.bounds[2] = Math.Min(bounds[2], kp.z);
                this.bounds[3] = Math.Max(bounds[3], kp.x);
                this.bounds[4] = Math.Max(bounds[4], kp.y);
                this.bounds[5] = Math.Max(bounds[5], kp.z);
                this.counter++;
            }
        }

        /// <summary>
        /// Overwrites the 227 bytes skipped earlier through the same BinaryWriter, which writes at
        /// the position set on outputFile.
        /// </summary>
        private void writeHeader() {
            // Header
            outputFile.Position = 0;

            //File Signature

            string ofString = "LASF";
            bw.Write((byte)ofString.ToCharArray()[0]);
            bw.Write((byte)ofString.ToCharArray()[1]);
            bw.Write((byte)ofString.ToCharArray()[2]);
            bw.Write((byte)ofString.ToCharArray()[3]);

            //File Source ID (Unused)
            UInt16 fileSourceID = 0;
            bw.Write(fileSourceID);

            //Global Encoding 
            //First bit: 1 for GPS time, 0 for GPS week time
            //Second bit: 1 for WKT, 0 for GeoTIFF
            UInt16 encodingGlobal = 0;
            bw.Write(encodingGlobal);

            // GUID 1-4 (unused)
            int guid1 = 0;
            UInt16 guid2 = 0;
            UInt16 guid3 = 0;
            Int64 guid4 = 0;


            bw.Write(guid1);
            bw.Write(guid2);
            bw.Write(guid3);
            bw.Write(guid4);
            // LAS version number 1.2
            byte majorV = 1;
            bw.Write(majorV);
            byte minorV = 2;
            bw.Write(minorV);

            // System ID
            bw.Write((byte)'V');
            bw.Write((byte)'e');
            bw.Write((byte)'e');
            bw.Write((byte)'s');
            bw.Write((byte)'u');
            bw.Write((byte)'s');
            //Skip past Reserved padding to leave at 0x3A
            outputFile.Position += 26;
            bw.Write((byte)'A');
            bw.Write((byte)'r');
            bw.Write((byte)'e');
            bw.Write((byte)'n');
            bw.Write((byte)'a');
            bw.Write((byte)'4');
            bw.Write((byte)'D');
            // Skip to 0x5A
            outputFile.Position += 25;

            //Day of year
            UInt16 doy = (UInt16)DateTime.Today.DayOfYear;
            bw.Write(doy);

            // Year
            UInt16 year = (UInt16)DateTime.Today.Year;
            bw.Write(year);


            // 0x5E
            UInt16 headerSize = 227;
            bw.Write(headerSize);

            // 0x60

            uint offsetPointData = 227;
            bw.Write(offsetPointData);

            int numOfVLR = 0;
            bw.Write(numOfVLR);

            //Point Data Format ID (0-99)
            byte type = 2;
            bw.Write(type);

            // 0x69

            // Point Data Record Length

            UInt16 pdrl = 26;
            bw.Write(pdrl);
            // numPointsRecords  (physical records)
            bw.Write(this.counter);

            // Pointn Records by Return
            byte[] returns = new byte[20];
            bw.Write(returns);

            // x, y, z scale factors
            bw.Write(1 / scale);
            bw.Write(1 / scale);
            bw.Write(1 / scale);

            // x, y, z offsets
            bw.Write(offset[0]);
            bw.Write(offset[1]);
            bw.Write(offset[2]);

            // max x, min x , max y, min y, max z, min z
            bw.Write(bounds[3]);
            bw.Write(bounds[0]);
            bw.Write(bounds[4]);
            bw.Write(bounds[1]);

            bw.Write(bounds[5]);
            bw.Write(bounds[2]);
        }
    }
}
