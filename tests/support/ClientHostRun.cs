using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests.support
{
    /// <summary>Runs the test client program (ClientHost) from a folder of its own, as a launcher is installed.</summary>
    public static class ClientHostRun
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>A new launcher folder holding ClientHost.exe and its .config (with the tests' manifest key).</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Bin, "ClientHost.exe"), Path.Combine(folder, "ClientHost.exe"));
            File.Copy(Path.Combine(Bin, "Backend.Tests.dll.config"), Path.Combine(folder, "ClientHost.exe.config"));
            return folder;
        }

        /// <summary>Starts it with standard input and output redirected; environment adds variables.</summary>
        public static Process Start(string folder, string arguments, params (string name, string value)[] environment)
        {
            var start = new ProcessStartInfo("mono", "ClientHost.exe " + arguments)
            { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            start.EnvironmentVariables["MONO_PATH"] = Bin;
            foreach (var (name, value) in environment)
                start.EnvironmentVariables[name] = value;
            return Process.Start(start);
        }

        public static (int exitCode, string output) Run(string folder, string arguments, string input = "", params (string name, string value)[] environment)
        {
            var process = Start(folder, arguments, environment);
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(input);
            process.StandardInput.BaseStream.Write(utf8, 0, utf8.Length);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
