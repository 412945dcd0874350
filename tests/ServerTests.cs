using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PDFSignCSCL.Properties;
using Xunit;

namespace PDFSignCSCL.Tests
{
    /// <summary>
    /// Задания командной строки против заглушки GFI-сервера
    /// </summary>
    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly Runner run = new Runner();

        private string PathOf(string name)
        {
            return Path.Combine(run.Folder, name);
        }

        private void AssertSigned(string name)
        {
            // Signing is judged by text in the output file: a /ByteRange entry shows the PDF has a
            // signature dictionary. The signature itself is not verified.
            string text = File.ReadAllText(PathOf(name));
            Assert.Contains("/ByteRange", text);
            Assert.Contains("44656661756C74", text); // CN=Default в сертификате подписанта
        }

        [Fact]
        public void Folder_SignedIntoDst()
        {
            run.Pdf("in/a.pdf");
            run.Pdf("in/b.pdf");
            run.Run("/src:in", "/dst:out", "/profile:Default", "/threads:16", "/timeout:30");
            Assert.Equal(0, run.ExitCode);
            AssertSigned("out/a.pdf");
            AssertSigned("out/b.pdf");
        }

        [Fact]
        public void UnknownProfile_MovesInputToErrorFolder()
        {
            run.Pdf("in/a.pdf");
            // The server knows no profile named Nope, so the job fails. The input is moved into
            // the error folder rather than copied.
            run.Run("/src:in/a.pdf", "/dst:out", "/err:err", "/profile:Nope");
            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains(Resources.ErrorSigning, run.Output);
            Assert.True(File.Exists(PathOf("err/a.pdf")));
            Assert.False(File.Exists(PathOf("in/a.pdf")));
        }

        [Fact]
        public void SingleFile_WritesBesideInputOrOverwrites()
        {
            run.Pdf("in/a.pdf");
            run.Run("/src:in/a.pdf", "/profile:Default");
            AssertSigned("in/a_1.pdf");

            // The first run left a_1.pdf beside the input. The check on a_2.pdf shows that this
            // second run wrote in place instead of making another numbered copy.
            run.Run("/src:in/a.pdf", "/profile:Default", "/overwrite");
            Assert.Contains(Resources.FileIsOverwritten, run.Output);
            AssertSigned("in/a.pdf");
            Assert.False(File.Exists(PathOf("in/a_2.pdf")));
        }

        [Fact]
        public void Subfolders_TreeRecreatedUnderDst()
        {
            run.Pdf("in/a.pdf");
            run.Pdf("in/sub/b.pdf");
            run.Run("/src:in", "/dst:out", "/subfolders", "/profile:Default");
            AssertSigned("out/a.pdf");
            AssertSigned("out/sub/b.pdf");

            // A mask source with /subfolders also descends into sub, so b.pdf keeps its relative
            // path under out2.
            run.Run("/src:in/*.pdf", "/dst:out2", "/subfolders", "/profile:Default");
            AssertSigned("out2/sub/b.pdf");
        }

        [Fact]
        public void Mask_SignsMatchingFilesUnderVariableNames()
        {
            run.Pdf("in/a1.pdf");
            run.Pdf("in/b.pdf");
            // The name in /dst is built from variables. The expected date is taken when the
            // assertion runs, in yyyy.MM.dd form.
            run.Run("/src:in/a*.pdf", "/dst:out/{origname}_{profile}_{date}.{origext}", "/profile:Default");
            AssertSigned("out/a1_Default_" + DateTime.Now.ToString("yyyy.MM.dd") + ".pdf");
            // Only one file in out shows that b.pdf did not match the a* mask.
            Assert.Single(Directory.GetFiles(PathOf("out")));
        }

        [Fact]
        public void ListFile_BothLineForms()
        {
            run.Pdf("in/a.pdf");
            run.Pdf("in/b.pdf");
            run.Pdf("m/x.pdf");
            run.Pdf("d/y.pdf");
            // A line holds either a source alone or a source and a destination separated by a
            // semicolon. Sources may be a file, a mask or a folder. The mask line is not checked
            // for its own output.
            File.WriteAllText(PathOf("list.txt"), "in/a.pdf\nin/b.pdf;out/c.pdf\nm/x*.pdf;out/m\nd;out/d\n");
            run.Run("/src:list.txt", "/profile:Default");
            AssertSigned("in/a_1.pdf");
            AssertSigned("out/c.pdf");
            AssertSigned("out/d/y.pdf"); // маска из предыдущей строки не переходит на папку
        }

        [Fact]
        public void Delete_RemovesInputAfterSigning()
        {
            run.Pdf("in/a.pdf");
            run.Run("/src:in/a.pdf", "/dst:out", "/delete", "/profile:Default");
            AssertSigned("out/a.pdf");
            Assert.False(File.Exists(PathOf("in/a.pdf")));
        }

        [Fact]
        public void LockedInputs_SkippedOrMarked()
        {
            run.Pdf("in/a.pdf");
            // An empty .lock file beside the input is enough to make the program skip it.
            File.WriteAllText(PathOf("in/a.pdf.lock"), "");
            run.Run("/src:in/a.pdf", "/dst:out", "/profile:Default");
            Assert.Contains(Resources.LockIsExist, run.Output);
            Assert.False(File.Exists(PathOf("out/a.pdf")));

            // Под Mono файл, открытый с FileShare.None, заблокирован только внутри того же процесса
            string input = run.Pdf("in/b.pdf");
            // The exe runs inside this process in a separate AppDomain, with the exe's config
            // file, so it reaches the same server. Per the comment above, only an in-process lock
            // is seen under Mono.
            AppDomain domain = AppDomain.CreateDomain("run", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Runner.Exe + ".config" });
            using (File.Open(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // With /skiplocked the locked input makes the run return 1. The .lock file checked
                // after unloading shows the program marked the input.
                Assert.Equal(1, domain.ExecuteAssembly(Runner.Exe, new[] { "/src:" + input, "/profile:Default", "/skiplocked" }));
            }
            AppDomain.Unload(domain);
            Assert.True(File.Exists(input + ".lock"));
        }

        [Fact]
        public void FailedStep_RetriedThenLogged()
        {
            run.Pdf("in/a.pdf");
            // A folder at the output path makes writing the result fail, which forces the retry
            // path. The 40 s bound below follows from that.
            Directory.CreateDirectory(PathOf("out/a.pdf")); // запись результата не удаётся
            Stopwatch watch = Stopwatch.StartNew();
            run.Run("/src:in/a.pdf", "/dst:out", "/profile:Default");
            Assert.True(watch.Elapsed.TotalSeconds >= 40, "4 повтора через WaitingTime = 10 с");
            Assert.Contains("ERROR", run.Output);
            Assert.NotEqual(0, run.ExitCode);
        }

        [Fact]
        public void JobIds_GrowAcrossRuns()
        {
            run.Pdf("in/a.pdf");
            run.Run("/src:in/a.pdf", "/dst:out", "/profile:Default");
            // Takes the first log line with eventUploaded and parses field 3. In
            // ErrorRecord.ToString's order that field is Id, and int.Parse accepts the surrounding
            // spaces.
            int first = int.Parse(run.Output.Split('\n').First(l => l.Contains(Resources.eventUploaded)).Split('|')[3]);
            run.Run("/src:in/a.pdf", "/dst:out", "/profile:Default");
            int second = int.Parse(run.Output.Split('\n').First(l => l.Contains(Resources.eventUploaded)).Split('|')[3]);
            // A larger id in the second process shows the job counter carries over between runs.
            Assert.True(second > first, first + " -> " + second);
        }
    }
}
