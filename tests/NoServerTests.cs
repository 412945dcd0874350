/*
 * Each test runs the program as a separate process in a fresh temporary folder, without the server
 * fixture, and checks the log on standard output and the exit code. Expected messages are read
 * from the program's own Resources, so the tests follow any change of wording there.
 */
using PDFSignCSCL.Properties;
using Xunit;

namespace PDFSignCSCL.Tests
{
    /// <summary>
    /// Запуски без сервера подписи и с ошибками в командной строке
    /// </summary>
    public class NoServerTests
    {
        [Fact]
        public void FolderWithoutServer_LogsConnectionErrorAndFails()
        {
            Runner run = new Runner();
            run.Pdf("in/a.pdf");
            run.Run("/src:in", "/profile:Default");
            // Either of two resource messages counts as proof of a failed connection. The whole
            // output is passed as the assertion message, so a failure shows the log.
            Assert.True(run.Output.Contains(Resources.ConnectionFalied) || run.Output.Contains(Resources.strConnectionFailed), run.Output);
            Assert.NotEqual(0, run.ExitCode);
        }

        [Fact]
        public void WrongSource_IsLoggedAndFails()
        {
            // One Runner and its folder serve four runs, and each Run replaces Output and
            // ExitCode, so every assertion sees only the latest run.
            Runner run = new Runner().Run("/src:a.doc", "/profile:Default");
            Assert.Contains(Resources.ParameterSRC, run.Output);
            Assert.NotEqual(0, run.ExitCode);

            run.Run("/src:missing.txt", "/profile:Default");
            Assert.Contains(Resources.FileNotExist, run.Output);
            Assert.NotEqual(0, run.ExitCode);

            run.Run("/src:nofolder", "/profile:Default");
            Assert.Contains("nofolder", run.Output);

            run.Run("/profile:Default");
            Assert.Contains("/src:", run.Output);
            Assert.NotEqual(0, run.ExitCode);
        }
    }
}
