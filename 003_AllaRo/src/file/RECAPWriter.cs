/*
 * Passes points to the native RCPLibrary.dll: setOutputFile closes the .NET stream and starts a
 * save with the file's folder and its name without extension, writePoints flattens each batch into
 * coordinate and colour arrays, and close ends the save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AllaRo.api;
using System.Runtime.InteropServices;

namespace AllaRo.file {
    public class RECAPWriter : WriterInterface {

        [DllImport("RCPLibrary.dll", EntryPoint = "saveFile")]
        public extern static void saveFile(string folder, string filename, long numPoints);

        [DllImport("RCPLibrary.dll", EntryPoint = "writePoints")]
        public extern static void writePoints(double[] coordinates, byte[] colours, long count);

        [DllImport("RCPLibrary.dll", EntryPoint = "endSave")]
        public extern static void endSave();

        public void setOutputFile(FileStream file, long pointCount) {
            file.Close();
            // Name is read after Close, which still holds the path.
            saveFile(Path.GetDirectoryName(file.Name), Path.GetFileNameWithoutExtension(file.Name), pointCount);
        }

        public void writePoints(List<KPoint> points) {
            double[] coordinates = new double[points.Count*3];
            // Five bytes per point: r, g, b, intensity, classification.
            byte[] colours = new byte[points.Count*5];
            int counter = 0;
            foreach (KPoint p in points) {
                coordinates[counter * 3] = p.x;
                coordinates[counter * 3 + 1] = p.y;
                coordinates[counter * 3 + 2] = p.z;
                colours[counter * 5] = p.r;
                colours[counter * 5 + 1] = p.g;
                colours[counter * 5 + 2] = p.b;
                colours[counter * 5 + 3] = p.intensity;
                colours[counter * 5 + 4] = p.classification;
                counter++;
            }
            // Argument types pick the extern overload taking arrays and a long count, not this
            // method.
            writePoints(coordinates, colours, (long)points.Count);
        }

        public void close() {
            endSave();
        }
    }
}
