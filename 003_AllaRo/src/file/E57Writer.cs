/*
 * Streams points to the native e57Java_x64.dll writer. setOutputFile only keeps the path and count
 * and closes the .NET stream so the library opens the file by name; the first nonempty batch opens
 * the native writer, each batch is flattened into parallel coordinate and colour arrays for
 * writeData, and close ends the native writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AllaRo.api;
using System.Runtime.InteropServices;

namespace AllaRo.file {
    public class E57Writer : WriterInterface {

        private string fileName;
        private long numPoints;
        private bool first = true;

        [DllImport("e57Java_x64.dll", EntryPoint = "openWriter")]
        public extern static void openWriter(string filename, long numPoints, double x, double y, double z);

        [DllImport("e57Java_x64.dll", EntryPoint = "writeData")]
        public extern static void writeData(int numPoints, double[] coordinates, byte[] colours);

        [DllImport("e57Java_x64.dll", EntryPoint = "closeWriter")]
        public extern static void closeWriter();

        public void setOutputFile(FileStream file, long pointCount) {
            first = true;
            numPoints = pointCount;
            fileName = file.Name;
            file.Close();
        }

        public void writePoints(List<KPoint> points) {
            // Opening waits for a batch with points because the first point's coordinates go to
            // openWriter; empty batches before that write nothing.
            if (first && points.Count > 0) {
                first = false;
                openWriter(fileName, numPoints, points[0].x, points[0].y, points[0].z);
            }
            if (!first) {
                double[] coordinates = new double[points.Count * 3];
                // Four bytes per point, r, g, b then intensity; classification is not passed on.
                byte[] colours = new byte[points.Count * 4];
                int coordIndex = 0;
                int colourIndex = 0;
                foreach (KPoint p in points) {
                    coordinates[coordIndex] = p.x;
                    coordinates[coordIndex + 1] = p.y;
                    coordinates[coordIndex + 2] = p.z;
                    coordIndex += 3;

                    colours[colourIndex] = p.r;
                    colours[colourIndex + 1] = p.g;
                    colours[colourIndex + 2] = p.b;
                    colours[colourIndex + 3] = p.intensity;
                    colourIndex += 4;

                }

                writeData(points.Count, coordinates, colours);
            }
        }

        public void close() {
            closeWriter();
        }
    }
}
