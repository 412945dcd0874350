/*
 * Parses /name:value switches into a case-insensitive dictionary, fills the shared PdfHelper
 * settings, configures a JobsDispatcher, creates jobs from the source and runs them. It then
 * prints each collected log record and returns the dispatcher's exit code.
 */
using System;
using System.Collections.Generic;

namespace PDFSignCSCL
{
    internal static class Program
    {
        /// <summary>
        /// Точка входа: разбирает командную строку, создаёт задачи и выводит журнал обработки
        /// </summary>
        /// <returns>Код завершения JobsDispatcher.ExitStatusCode</returns>
        private static int Main(string[] args)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                // Leading slashes are stripped and only the first colon splits, so "/dst:C:\out"
                // gives key "dst" and value "C:\out".
                string[] pair = arg.TrimStart('/').Split(new char[] { ':' }, 2);
                // Flag switches without a colon get an empty value, and a repeated switch keeps
                // its last value.
                parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            // If either required switch is missing, usage is printed and the exit code is 1.
            if (!parameters.ContainsKey("src") || !parameters.ContainsKey("profile"))
            {
                Console.WriteLine("PDFSignCSCL.exe /src:<file.pdf|folder|mask|list.txt> [/dst:<file|folder>] [/err:<folder>] /profile:<name>");
                Console.WriteLine("  [/subfolders] [/delete] [/skiplocked] [/overwrite] [/threads:<n>] [/timeout:<s>]");
                return 1;
            }

            PdfHelper.restHelper = new RestHelper();
            PdfHelper.Overwrite = parameters.ContainsKey("overwrite");

            JobsDispatcher dispatcher = new JobsDispatcher();
            string value;
            if (parameters.TryGetValue("threads", out value))
                dispatcher.numThreads = Convert.ToInt32(value);
            if (parameters.TryGetValue("timeout", out value))
                dispatcher.ProcessingTimeout = Convert.ToInt32(value);

            parameters.TryGetValue("dst", out string dst);
            parameters.TryGetValue("err", out string err);
            // Absent dst and err switches leave null, which is passed as an empty string.
            dispatcher.CreateJobs(parameters["src"], dst ?? "", err ?? "", parameters["profile"], parameters.ContainsKey("subfolders"),
                parameters.ContainsKey("delete"), parameters.ContainsKey("skiplocked"));
            dispatcher.Start(ref PdfHelper.restHelper);

            foreach (ErrorRecord record in dispatcher.errors)
            {
                Console.WriteLine(record);
            }
            return dispatcher.ExitStatusCode;
        }
    }
}
