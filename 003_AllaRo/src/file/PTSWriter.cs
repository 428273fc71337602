/*
 * Writes a text point file: the point count first, then one line per point with invariant-culture
 * x y z, a rescaled intensity and r g b.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime;
using AllaRo.api;

namespace AllaRo.file {
    public class PTSWriter : WriterInterface {

        StreamWriter sw;
        FileStream fileStream;

        public void setOutputFile(FileStream file, long pointCount) {
            this.fileStream = file;
            this.sw = new StreamWriter(file);
            sw.BaseStream.Seek(0, SeekOrigin.Begin);
            sw.WriteLine(pointCount + "");
        }

        public void writePoints(List<KPoint> points) {
            foreach (KPoint p in points) {
                // Intensity 0..255 becomes i*16-2048, so 0 gives -2048 and 255 gives 2032.
                sw.WriteLine(p.x.ToString(CultureInfo.InvariantCulture) + " " + p.y.ToString(CultureInfo.InvariantCulture) + " " + p.z.ToString(CultureInfo.InvariantCulture) + " " + ((p.intensity & 0xFF) * 16 - 2048) + " " + ((int)p.r & 0xFF) + " " + ((int)p.g & 0xFF) + " " + ((int)p.b & 0xFF));
            }
        }

        public void close() {
            // Closing the StreamWriter first flushes buffered lines into the file stream.
            sw.Close();
            fileStream.Close();
        }
    }
}
