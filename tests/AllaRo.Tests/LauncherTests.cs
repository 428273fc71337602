/*
 * Runs the launcher executable under Mono from a temp folder in which a stub stands in for the
 * Java runtime. It then checks, from the stub's output, which command-line arguments and
 * environment variables the launcher handed over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherStartsJavaWithArgumentsAndVariables()
        {
            string stub = Path.Combine("stubs", "java", "jre", "bin", "java.exe");
            string root = Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location);
            // Walks up from the test assembly's folder until the stub is found, so the test works
            // at any depth of build output.
            while (!File.Exists(Path.Combine(root, stub)))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "jre", "bin"));
            File.Copy(Path.Combine(root, stub), Path.Combine(folder, "jre", "bin", "java.exe"));
            // The launcher sits beside jre/bin. It finds the stub there when this folder is its
            // working directory.
            File.Copy(Assembly.Load("JavaLauncher").Location, Path.Combine(folder, "JavaLauncher.exe"));

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "JavaLauncher.exe") + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            string output;
            using (Process launcher = Process.Start(start))
            {
                // The output is read to its end before WaitForExit, so a full pipe cannot block
                // the child while the test waits on it.
                output = launcher.StandardOutput.ReadToEnd();
                launcher.WaitForExit();
                Assert.Equal(0, launcher.ExitCode);
            }
            // Removed before the output asserts, so a failure there leaves no temp folder behind.
            Directory.Delete(folder, true);

            // The stub prints the arguments on one line and each variable as NAME=value, each
            // ending in "\n". The expected class path uses ';' separators.
            Assert.Contains("arguments: --add-exports java.base/java.lang=ALL-UNNAMED --add-exports java.desktop/sun.java2d=ALL-UNNAMED"
                + " --add-exports java.desktop/sun.awt=ALL-UNNAMED --add-exports java.desktop/sun.swing=ALL-UNNAMED -splash:./vdat.vad"
                + " -Dsun.java2d.uiScale=1 -Djava.library.path=./lib com.daltarel.Arena4D\n", output);
            Assert.Contains("PROJ_LIB=./lib/proj\n", output);
            Assert.Contains("CLASSPATH=Arena4DLauncher.jar;lib/*;osgi_bundles/*;./\n", output);
        }
    }
}
