/*
 * Starts the bundled Java runtime from the launcher's own folder with fixed module exports, splash
 * and library options, waits for it to finish, and hands its exit code back as this process's exit
 * code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace JavaLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            ProcessStartInfo cmd = new ProcessStartInfo();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            cmd.FileName = Path.Combine(folder, @"jre/bin/java.exe");
            cmd.WorkingDirectory = folder;
            cmd.Arguments = @"--add-exports java.base/java.lang=ALL-UNNAMED --add-exports java.desktop/sun.java2d=ALL-UNNAMED --add-exports java.desktop/sun.awt=ALL-UNNAMED --add-exports java.desktop/sun.swing=ALL-UNNAMED -splash:./vdat.vad -Dsun.java2d.uiScale=1 -Djava.library.path=./lib com.daltarel.Arena4D";
            cmd.CreateNoWindow = true;
            // Shell execution must be off for the environment variable settings below to apply to
            // the child process.
            cmd.UseShellExecute = false;
            cmd.EnvironmentVariables["PROJ_LIB"] = @"./lib/proj";
            // The paths are relative, so they resolve against the working directory: the launcher's folder.
            cmd.EnvironmentVariables["CLASSPATH"] = @"Arena4DLauncher.jar;lib/*;osgi_bundles/*;./";
            Process p = Process.Start(cmd);

            if (p == null)
            {
                throw new InvalidOperationException("??");
            }

            // Waiting first is required, since reading ExitCode before the process ends throws.
            p.WaitForExit();
            int returnCode = p.ExitCode;
            Environment.ExitCode = returnCode;
            p.Close();
        }
    }
}
