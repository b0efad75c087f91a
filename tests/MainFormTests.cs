/*
 * Drives the main form through its buttons on the test thread and checks the files a run leaves
 * behind. Each test shows a form with input and output paths, clicks with PerformClick, then pumps
 * messages with Application.DoEvents until the convert button is enabled again, which marks the
 * end of a run. Generated input PDFs widen each page over the one before, so output page order can
 * be checked by width alone.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace pdf6in.Tests
{
    // Работы формы через её кнопки, как их нажимает пользователь
    public class MainFormTests
    {
        private const string ImagesFolder = "Images";

        [Fact]
        public void Convert_WithMissingInputOrOutputFile_DoesNothing()
        {
            string outFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The first form has an input path that does not exist; the second has a real one-page
            // PDF but an empty output path; neither may create outFile or the Images folder.
            foreach (MainForm form in new[] { ShowForm(outFile + ".missing.pdf", outFile), ShowForm(MakePdf(1), "") })
            {
                Click(form, "btnConvert");
                Application.DoEvents();

                Assert.False(Directory.Exists(ImagesFolder));
                Assert.False(File.Exists(outFile));
                AssertButtons(form, true, false, false, false);
                form.Close();
            }
        }

        [Fact]
        public void Convert_WritesEveryPageInOrder()
        {
            string inFile = MakePdf(3);
            MainForm form = ShowForm(inFile, inFile + ".out.pdf");

            Click(form, "btnConvert");
            PumpUntil(() => form.Controls["btnConvert"].Enabled);

            // Three pages with strictly increasing widths, so none were lost, repeated or
            // reordered.
            Assert.Equal(3, PageWidthsInOrder(inFile + ".out.pdf"));
            Assert.False(Directory.Exists(ImagesFolder));
            form.Close();
        }

        [Fact]
        public void PauseAndResume_HoldThenFinishTheRun()
        {
            string inFile = MakePdf(12);
            MainForm form = ShowForm(inFile, inFile + ".out.pdf");

            Click(form, "btnConvert");
            Click(form, "btnPause");
            AssertButtons(form, false, false, true, false);
            // Страницы, уже взятые в работу, успевают закончиться
            PumpFor(2000);
            int pngsWhenPaused = PngCount();
            PumpFor(2000);
            // Two more seconds add no PNG, so no new page starts while paused; fewer than 12 shows
            // the pause took hold before the run ended.
            Assert.Equal(pngsWhenPaused, PngCount());
            Assert.True(pngsWhenPaused < 12);
            AssertButtons(form, false, false, true, false);

            Click(form, "btnResume");
            // After resume, pause and cancel are enabled again while convert and resume are not.
            AssertButtons(form, false, true, false, true);
            PumpUntil(() => form.Controls["btnConvert"].Enabled);

            Assert.Equal(12, PageWidthsInOrder(inFile + ".out.pdf"));
            form.Close();
        }

        [Fact]
        public void Cancel_LeavesOutputFileAsItWas()
        {
            string inFile = MakePdf(24);
            // A pre-existing output with known content shows that cancel leaves it untouched.
            File.WriteAllText(inFile + ".out.pdf", "old");
            MainForm form = ShowForm(inFile, inFile + ".out.pdf");

            Click(form, "btnConvert");
            // Waiting for the first PNG makes sure cancel hits a run already in progress.
            PumpUntil(() => PngCount() > 0);
            Click(form, "btnCancel");
            PumpUntil(() => form.Controls["btnConvert"].Enabled);

            Assert.Equal("old", File.ReadAllText(inFile + ".out.pdf"));
            Assert.False(Directory.Exists(ImagesFolder));
            form.Close();
        }

        [Fact]
        public void BrokenInputOrPageError_IsShownAndOutputFileIsNotWritten()
        {
            string inFile = MakePdf(3);
            // Обрезанный PDF, как после прерванной загрузки
            File.WriteAllBytes(inFile + ".broken.pdf", File.ReadAllBytes(inFile).Take(300).ToArray());
            MainForm form = ShowForm(inFile + ".broken.pdf", inFile + ".out.pdf");
            // Закрываем окна с ошибкой, как только они появятся
            int messages = 0;
            // A Windows Forms timer ticks on this thread only while messages are pumped, so error
            // windows get closed inside PumpUntil.
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                // ToArray takes a copy first, so closing forms does not change the sequence being
                // enumerated.
                foreach (Form message in Application.OpenForms.Cast<Form>().Where(open => !(open is MainForm)).ToArray())
                {
                    messages++;
                    message.Close();
                }
            };
            closer.Start();

            Click(form, "btnConvert");
            PumpUntil(() => form.Controls["btnConvert"].Enabled);
            Assert.False(Directory.Exists(ImagesFolder));
            // Пустой JPEG, оставшийся от прерванного прошлого запуска
            Directory.CreateDirectory(ImagesFolder);
            File.WriteAllBytes(Path.Combine(ImagesFolder, "00004.jpg"), new byte[0]);
            // Second run uses the valid three-page PDF together with the leftover empty image.
            form.Controls["tbInFile"].Text = inFile;
            Click(form, "btnConvert");
            PumpUntil(() => form.Controls["btnConvert"].Enabled);
            closer.Stop();

            // Two error windows in total over both runs; neither run may write the output file or
            // leave the Images folder behind.
            Assert.Equal(2, messages);
            Assert.False(File.Exists(inFile + ".out.pdf"));
            Assert.False(Directory.Exists(ImagesFolder));
            form.Close();
        }

        // Показываем форму с заданными путями
        private static MainForm ShowForm(string inFile, string outFile)
        {
            // Продолжения await выполняются в этом потоке при Application.DoEvents
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MainForm form = new MainForm();
            form.Show();
            form.Controls["tbInFile"].Text = inFile;
            form.Controls["tbOutFile"].Text = outFile;
            return form;
        }

        /// <summary>
        /// PerformClick runs the button's Click handler synchronously on this thread.
        /// </summary>
        private static void Click(MainForm form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// Expected Enabled states in the order convert, pause, resume, cancel.
        /// </summary>
        private static void AssertButtons(MainForm form, bool convert, bool pause, bool resume, bool cancel)
        {
            Assert.Equal(new[] { convert, pause, resume, cancel },
                new[] { "btnConvert", "btnPause", "btnResume", "btnCancel" }
                    .Select(name => form.Controls[name].Enabled));
        }

        // Обрабатываем сообщения формы, пока условие не выполнится (не дольше 3 минут)
        private static void PumpUntil(Func<bool> condition)
        {
            // The condition is checked before any pumping, so one already true returns at once;
            // otherwise pumps every 10 ms and fails after three minutes.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(3), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static void PumpFor(int milliseconds)
        {
            // Waits by pumping rather than sleeping, so the form keeps processing messages and
            // continuations meanwhile.
            Stopwatch watch = Stopwatch.StartNew();
            PumpUntil(() => watch.ElapsedMilliseconds >= milliseconds);
        }

        private static int PngCount()
        {
            // Zero when the folder does not exist, as before a run or after it is cleaned up.
            return Directory.Exists(ImagesFolder) ? Directory.GetFiles(ImagesFolder, "*.png").Length : 0;
        }

        // Входной PDF: ширина страниц растёт с номером, так порядок читается по ширине
        private static string MakePdf(int pages)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            PdfDocument document = new PdfDocument();
            for (int i = 0; i < pages; i++)
            {
                PdfPage page = document.AddPage();
                // Page i is 200 + 10*i points wide: three pages give 200, 210 and 220.
                page.Width = XUnit.FromPoint(200 + 10 * i);
                page.Height = XUnit.FromPoint(300);
                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                {
                    gfx.DrawRectangle(XBrushes.Black, 20, 20, 100, 50);
                }
            }
            document.Save(path);
            return path;
        }

        // Число страниц выходного PDF; их ширины должны расти, как во входном
        private static int PageWidthsInOrder(string path)
        {
            using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                double[] widths = document.Pages.Cast<PdfPage>().Select(page => page.Width.Point).ToArray();
                // Sorted distinct widths equal the originals only if they strictly increase: 200,
                // 220, 210 sorts to 200, 210, 220, and 200, 200 shrinks to one value, so both
                // fail.
                Assert.Equal(widths.OrderBy(width => width).Distinct(), widths);
                return widths.Length;
            }
        }
    }
}
