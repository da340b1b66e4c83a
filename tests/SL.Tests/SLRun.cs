using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// SL writes to the console and to the current folder: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SL.Tests
{
    /// <summary>
    /// Runs SL in a new folder of its own, as a user does from a terminal
    /// </summary>
    static class SLRun
    {
        // X1 --> X2 --> X3 in two factors, X1 and X3 exactly independent given X2
        public const string ChainData =
            "@ X1 X2 X3 #\n" +
            "Type_1 0 0 0 24\nType_1 0 0 1 8\nType_1 0 1 0 2\nType_1 0 1 1 6\n" +
            "Type_1 1 0 0 6\nType_1 1 0 1 2\nType_1 1 1 0 8\nType_1 1 1 1 24\n" +
            "Type_2 0 0 1 24\nType_2 0 0 0 8\nType_2 0 1 1 2\nType_2 0 1 0 6\n" +
            "Type_2 1 0 1 6\nType_2 1 0 0 2\nType_2 1 1 1 8\nType_2 1 1 0 24\n";

        public static string NewFolder(string data)
        {
            // A new GUID folder per call keeps runs apart. The folders are not removed.
            string folder = Path.Combine(Path.GetTempPath(), "SL.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "data.txt"), data);
            return folder;
        }

        public static string Main(string folder, string input, params string[] args)
        {
            // The current folder is process-wide and SL writes its outputs there, which is why
            // tests run one at a time.
            Directory.SetCurrentDirectory(folder);
            StringWriter output = new StringWriter();
            // Console input and output stay redirected after return, and each call sets them
            // again.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            MainClass.Main(args);
            return output.ToString();
        }

        // M reads single keys, and Console.ReadKey needs a terminal: SL.exe runs under script
        public static string InTerminal(string folder, string input)
        {
            // script -q -e -c runs SL.exe under mono in a pseudo terminal and sends its transcript
            // to /dev/null. BaseDirectory must hold no single quote, which would end the quoted
            // path.
            ProcessStartInfo startInfo = new ProcessStartInfo("script", "-qec \"mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SL.exe") + "' data.txt\" /dev/null");
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["TERM"] = "xterm";

            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.Write(input);
                // Closing input gives SL end of input after the keys.
                process.StandardInput.Close();
                // A run stuck past 60 seconds is killed, and what it wrote is still returned.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                return process.StandardOutput.ReadToEnd();
            }
        }

        public static string ReadAll(string folder, string pattern)
        {
            // Matching files are joined in GetFiles order, and no match gives an empty string.
            return string.Concat(Directory.GetFiles(folder, pattern).Select(File.ReadAllText));
        }

        // circo draws each picture in a process of its own
        public static bool Drawn(string png)
        {
            // 300 waits of 100 ms allow up to 30 seconds for the picture.
            for (int i = 0; i < 300 && !File.Exists(png); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(png);
        }
    }
}
