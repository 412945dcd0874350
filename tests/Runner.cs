using System;
using System.Diagnostics;
using System.IO;

namespace PDFSignCSCL.Tests
{
    /// <summary>
    /// Запуск PDFSignCSCL.exe так, как его запускает пользователь, в отдельной временной папке
    /// </summary>
    internal class Runner
    {
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFSignCSCL.exe");

        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "pdfsign-" + Guid.NewGuid().ToString("N"));

        internal int ExitCode;

        internal string Output;

        /// <summary>
        /// Кладёт тестовый PDF по относительному пути и возвращает полный путь
        /// </summary>
        internal string Pdf(string name)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Copy throws if the target exists, so each name can be placed only once per
            // Runner.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.pdf"), path);
            return path;
        }

        /// <summary>
        /// Запускает программу с аргументами, пути в них относительно Folder
        /// </summary>
        internal Runner Run(params string[] args)
        {
            Directory.CreateDirectory(Folder);
            // Each argument is wrapped in double quotes so that paths with spaces stay one
            // argument. Arguments must therefore not contain quotes.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // A UTF-8 locale keeps non-ASCII resource messages intact for the UTF-8 stdout reader.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process process = Process.Start(info))
            {
                // Stdout is read to the end before WaitForExit, so a child that fills the pipe
                // cannot deadlock.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            // Returning this lets a test create and run a Runner in one expression, then reuse it
            // in the same folder.
            return this;
        }
    }
}
