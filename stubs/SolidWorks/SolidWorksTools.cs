// Stand-in for SolidWorks' add-in tools library (SolidWorksTools): the add-in attribute and the bitmap file helper.
using System;
using System.IO;
using System.Reflection;

namespace SolidWorksTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public bool LoadAtStartup { get; set; }
    }
}

namespace SolidWorksTools.File
{
    public class BitmapHandler
    {
        /// <summary>Writes the embedded resource to a file in the temp folder and returns its path.</summary>
        public string CreateFileFromResourceBitmap(string resourceName, Assembly assembly)
        {
            string path = Path.Combine(Path.GetTempPath(), resourceName);
            using (Stream s = assembly.GetManifestResourceStream(resourceName))
            using (FileStream f = System.IO.File.Create(path))
            {
                s.CopyTo(f);
            }
            return path;
        }
    }
}
