/*
 * Builds a new PDF from a chosen PDF. Each page is rendered to a numbered JPEG in a local Images
 * folder, every file there is passed to ObjectExtractorSD.processFile in parallel, and the files
 * left afterwards become the pages of the output. The Convert handler runs the steps in order:
 * render, StartProcess, delete the JPEGs, build and save the document, then remove the folder.
 * StartProcess runs ProcessFiles on a worker task and owns the static cancellation source and
 * pause event, disposing and recreating both after every run. The Pause, Resume and Cancel buttons
 * only change that shared state, which the parallel loop checks before and after each file.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static PDFtoImage.Conversion;

namespace pdf6in
{
    public class MainForm : Form
    {
        // Объявление компонентов формы
        private Label lblInFile;
        private TextBox tbInFile;
        private TextBox tbOutFile;
        private Label lblOutputFile;
        private Button btnConvert;
        private Button btnPause;
        private Button btnResume;
        private Button btnCancel;
        private ProgressBar pbMain;
        private Button btnSelectInputFile;
        private Button btnSelectOutputFile;
        private IContainer components = null;

        // Управление потоками
        private static CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Created signaled, so workers pass Wait at once. Pause resets it and Resume sets it
        /// again.
        /// </summary>
        private static ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// Volatile because worker threads read it without a lock. Workers call Wait only while it
        /// is true.
        /// </summary>
        private static volatile bool _isPaused = false;

        // Конструктор формы
        public MainForm()
        {
            InitializeComponent();
            // At start only Convert is enabled. Pause, Resume and Cancel stay off until rendering
            // has finished.
            SetButtonStatus(true, false, false, false); // Устанавливаем начальное состояние кнопок
        }

        // Обработчик загрузки формы
        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        // Метод для удаления файлов по шаблону
        private void deleteFileOnPattern(string targetDirectory, string searchPattern)
        {
            // The search is not recursive and matches names in the given folder only.
            string[] files = Directory.GetFiles(
                targetDirectory, searchPattern);
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        // Метод для установки состояния кнопок
        private void SetButtonStatus(bool Convert, bool Pause, bool Resume, bool Cancel)
        {
            btnConvert.Enabled = Convert;
            btnPause.Enabled = Pause;
            btnResume.Enabled = Resume;
            btnCancel.Enabled = Cancel;
        }

        // Метод для начала процесса обработки файлов: true, если обработаны все файлы
        private async Task<bool> StartProcess(string ImagesFolder)
        {
            // Progress is created here on the UI thread, so the reports posted from worker threads
            // run on the UI thread, where pbMain lives.
            IProgress<int> progress = new Progress<int>(value =>
            {
                pbMain.Value = value; // Обновляем ProgressBar
            });
            int maxParallelism = Environment.ProcessorCount; // Количество ядер процессора
            var directory = new DirectoryInfo(ImagesFolder);
            // The name sort fixes the order of the list handed to Parallel.ForEach, but with
            // several workers the files still finish in no fixed order.
            var files = directory.GetFiles(); // Получаем список файлов

            // Сортируем файлы по имени по возрастанию
            List<FileInfo> sortedFilesAscending = files.OrderBy(file =>
                file.Name).ToList();

            // Task.Run keeps the parallel loop off the UI thread, so the form keeps handling
            // Pause, Resume and Cancel clicks while it waits.
            Task<bool> processingTask = Task.Run(() => ProcessFiles(sortedFilesAscending,
                maxParallelism, _cancellationTokenSource.Token, progress));
            // Cancellation never reaches this catch, because ProcessFiles turns it into false. Any
            // other failure is shown by the message of its innermost exception.
            try
            {
                await processingTask;
            }
            catch (Exception ex)
            {
                // Показываем ошибку обработки пользователю
                MessageBox.Show(ex.GetBaseException().Message);
            }
            if (!processingTask.IsCompleted)
            {
                _cancellationTokenSource.Cancel(); // Отменяем задачу
                await processingTask;
            }
            // The source and event are static, so they are replaced here. Resetting _isPaused
            // means a run that ended while paused does not start the next run paused.
            _cancellationTokenSource.Dispose();
            _pauseEvent.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
            _pauseEvent = new ManualResetEventSlim(true);
            _isPaused = false;
            // Result is read only after a successful finish, so a faulted task yields false here
            // without throwing again.
            return processingTask.Status == TaskStatus.RanToCompletion && processingTask.Result;
        }

        // Метод для обработки файлов: true, если обработаны все файлы
        private static bool ProcessFiles(List<FileInfo> files, int maxParallelism,
            CancellationToken cancellationToken, IProgress<int> progress)
        {
            // Отмена даёт false, прочие ошибки уходят в StartProcess
            try
            {
                // Counts finished files. It is raised with Interlocked because several workers
                // update it at once.
                int currentIndex = 0;
                int totalFiles = files.Count;
                // Passing the token in the options makes ForEach stop starting new files once
                // cancel is requested and throw OperationCanceledException.
                Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = maxParallelism,
                    CancellationToken = cancellationToken }, file =>
                {
                    // Wait receives the token, so a cancel during a pause would end the wait by
                    // throwing rather than blocking that worker.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_isPaused)
                        _pauseEvent.Wait(cancellationToken);

                    // Обработка файла
                    ObjectExtractorSD.processFile(file.FullName);

                    if (progress != null)
                    {
                        // The count is read before this file's own increment, and the division is
                        // integer division. With 4 files and currentIndex 2 this gives 2*100/4 =
                        // 50; with 3 files and currentIndex 1 it gives 33. An empty list never
                        // enters the body, so there is no division by zero.
                        int percentComplete = currentIndex * 100 / totalFiles;
                        progress.Report(percentComplete);
                    }

                    // The second check lets a pause or cancel take effect before this file is
                    // counted as done.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_isPaused)
                        _pauseEvent.Wait(cancellationToken);
                    Interlocked.Increment(ref currentIndex);
                });
                // Reached only when every file has finished. A cancel goes to the catch block and a
                // failure leaves the method, so the bar never shows 100 in that case.
                progress.Report(100);
                // An empty folder also reaches this line, so StartProcess reports success.
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        // Метод для обработки нажатия кнопки "Convert"
        private async void btnConvert_Click(object sender, EventArgs e)
        {
            // A missing input file or an empty output path makes Convert do nothing, with no
            // message and no change to the buttons.
            if (!File.Exists(tbInFile.Text) || tbOutFile.Text == "") return;

            // Выключить кнопки выбора файлов
            btnSelectInputFile.Enabled = false;
            btnSelectOutputFile.Enabled = false;

            // Выключить все кнопки
            SetButtonStatus(false, false, false, false);

            // Обрабатываем входящий пдф на изображения jpg
            string ImagesFolder = "Images";
            // Rendering runs synchronously on the UI thread, with all buttons disabled.
            // Повреждённый PDF: показываем ошибку и дальше не обрабатываем
            bool rendered = true;
            // A render failure only sets rendered to false. The && after it then skips
            // StartProcess, so completed stays false and no output is written.
            try
            {
                PdfToJpegs(ImagesFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                rendered = false;
            }

            // Включить паузу и отмену
            SetButtonStatus(false, true, false, true);

            // Обрабатываем изображения, удаляем незначительные объекты
            bool completed = rendered && await StartProcess(ImagesFolder);

            // Сбросить ProgressBar и выключить кнопки
            pbMain.Value = 0;
            // All buttons stay off while the pages are packed and the temporary files are removed.
            SetButtonStatus(false, false, false, false);

            // Удаляем все jpg из ImagesFolder
            deleteFileOnPattern(ImagesFolder, "*.jpg");

            //Упаковываем обратно в pdf; после отмены или ошибки страниц нет и файл не пишется
            string[] pngFiles = completed ? Directory.GetFiles(ImagesFolder).OrderBy(file => file,
                StringComparer.Ordinal).ToArray() : new string[0];

            // The document is created even when completed is false; with no files it gets no pages
            // and is never saved.
            PdfDocument document = new PdfDocument();

            // After the JPEGs are deleted, every file still in the folder becomes one page, in
            // ordinal name order, which is page order.
            foreach (var pngPath in pngFiles)
            {
                PdfPage page = document.AddPage();
                XGraphics gfx = XGraphics.FromPdfPage(page);
                XImage image = XImage.FromFile(pngPath);

                // Настроить размер страницы под изображение
                page.Width = image.Width;
                page.Height = image.Height;

                gfx.DrawImage(image, 0, 0, image.Width, image.Height);
                // Each XGraphics and XImage is disposed at the end of its own page.
                gfx.Dispose();
                image.Dispose();
            }

            // Saving only after a full run leaves any existing output file untouched after a
            // cancel or error.
            if (completed)
                document.Save(tbOutFile.Text);

            // Удаляем все png из ImagesFolder
            deleteFileOnPattern(ImagesFolder, "*.png");

            // Удаляем ImagesFolder
            Directory.Delete(ImagesFolder);

            // Включить конверт, прочие выкл.
            SetButtonStatus(true, false, false, false);

            // Разблокируем кнопки открытия диалоговых окон
            btnSelectInputFile.Enabled = true;
            btnSelectOutputFile.Enabled = true;
        }


        // Метод для конвертации PDF в изображения
        public static void ConvertAllPdfPagesToJpeg(string pdfFilePath, string outputDirectory)
        {
            // A missing input file makes this return with nothing written and no error.
            if (!File.Exists(pdfFilePath))
            {
                return;
            }

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory); // Создаем директорию, если она не существует
            }

            // The whole PDF is read into memory once and reused for every page.
            var pdfBytes = File.ReadAllBytes(pdfFilePath);
            int numberOfPages = GetPageCount(pdfBytes);

            for (int pageNumber = 0; pageNumber < numberOfPages; pageNumber++)
            {
                // Each page gets its own MemoryStream over the same bytes, positioned at 0, for
                // its ToImage call.
                using (var stream = new MemoryStream(pdfBytes))
                {
                    stream.Position = 0;
                    using (SKBitmap bitmap = ToImage(stream, pageNumber))
                    {
                        // Names are padded to five digits: page index 0 gives 00001.jpg and index
                        // 41 gives 00042.jpg. Up to 99999 pages, ordinal name order therefore
                        // matches page order, which the packing step relies on.
                        string fileName = $"{pageNumber + 1:D5}.jpg";
                        
                        string outputPath = Path.Combine(outputDirectory, fileName);
                        using (var fileStream = File.OpenWrite(outputPath))
                        {
                            // Encodes at JPEG quality 80.
                            bitmap.Encode(fileStream, SKEncodedImageFormat.Jpeg, 80);
                        }

                        Console.WriteLine($"Сохранено: {outputPath}");
                    }
                }
            }
        }

        // Метод для преобразования PDF в JPEG
        public void PdfToJpegs(string ImagesFolder)
        {
            // The relative folder name resolves against the process's current directory.
            if (!Directory.Exists(ImagesFolder))
            {
                Directory.CreateDirectory(ImagesFolder);
            }

            // Reads the path from the text box, so this has to run on the UI thread.
            ConvertAllPdfPagesToJpeg(tbInFile.Text, ImagesFolder);
        }

        // Метод для паузы процесса
        private void btnPause_Click(object sender, EventArgs e)
        {
            // The flag is set before the event is reset. Workers that read it as true then block
            // in Wait until Resume.
            _isPaused = true;
            _pauseEvent.Reset();
            // Cancel is disabled while paused, so a paused run has to be resumed before it can be
            // cancelled.
            SetButtonStatus(false, false, true, false);
        }

        // Метод для продолжения процесса
        private void btnResume_Click(object sender, EventArgs e)
        {
            _isPaused = false;
            // Setting the event releases every worker blocked in Wait at once.
            _pauseEvent.Set();
            SetButtonStatus(false, true, false, true);
        }

        // Метод для отмены процесса
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Workers see the cancel at their next check, and StartProcess returns false. The
            // buttons stay as they are until the Convert handler resets them.
            _cancellationTokenSource.Cancel();
            pbMain.Value = 0; // Сбрасываем ProgressBar
        }

        // Метод для выбора входного файла
        private void btnSelectInputFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Pdf file (*.pdf)|*.pdf"; // Указываем фильтр файлов
            openFileDialog.Title = "Select a file to open";   // Заголовок диалога
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Both text boxes are disabled, so these dialogs are the only way the paths get
                // set.
                tbInFile.Text = openFileDialog.FileName; // Отображаем путь к выбранному файлу
            }
        }

        // Метод для выбора выходного файла
        private void btnSelectOutputFile_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Pdf file (*.pdf)|*.pdf"; // Указываем фильтр файлов
            saveFileDialog.Title = "Save an Pdf File";        // Заголовок диалога
            saveFileDialog.DefaultExt = "pdf";                // Расширение по умолчанию
            // With DefaultExt set, the suggested name becomes file.pdf unless the user types
            // another extension.
            saveFileDialog.FileName = "file";                 // Имя файла по умолчанию

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                tbOutFile.Text = saveFileDialog.FileName; // Отображаем путь к выбранному файлу
            }
        }

        // Освобождение ресурсов формы
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null and only the base
            // class disposes anything here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Инициализация компонентов формы
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lblInFile = new System.Windows.Forms.Label();
            this.tbInFile = new System.Windows.Forms.TextBox();
            this.tbOutFile = new System.Windows.Forms.TextBox();
            this.lblOutputFile = new System.Windows.Forms.Label();
            this.btnConvert = new System.Windows.Forms.Button();
            this.btnPause = new System.Windows.Forms.Button();
            this.btnResume = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.pbMain = new System.Windows.Forms.ProgressBar();
            this.btnSelectInputFile = new System.Windows.Forms.Button();
            this.btnSelectOutputFile = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblInFile
            // 
            this.lblInFile.AutoSize = true;
            this.lblInFile.Location = new System.Drawing.Point(48, 35);
            this.lblInFile.Name = "lblInFile";
            this.lblInFile.Size = new System.Drawing.Size(47, 13);
            this.lblInFile.TabIndex = 0;
            this.lblInFile.Text = "Input file";
            // 
            // tbInFile
            // 
            this.tbInFile.Enabled = false;
            this.tbInFile.Location = new System.Drawing.Point(103, 35);
            this.tbInFile.Name = "tbInFile";
            this.tbInFile.Size = new System.Drawing.Size(412, 20);
            this.tbInFile.TabIndex = 1;
            // 
            // tbOutFile
            // 
            this.tbOutFile.Enabled = false;
            this.tbOutFile.Location = new System.Drawing.Point(103, 71);
            this.tbOutFile.Name = "tbOutFile";
            this.tbOutFile.Size = new System.Drawing.Size(412, 20);
            this.tbOutFile.TabIndex = 3;
            // 
            // lblOutputFile
            // 
            this.lblOutputFile.AutoSize = true;
            this.lblOutputFile.Location = new System.Drawing.Point(40, 71);
            this.lblOutputFile.Name = "lblOutputFile";
            this.lblOutputFile.Size = new System.Drawing.Size(55, 13);
            this.lblOutputFile.TabIndex = 2;
            this.lblOutputFile.Text = "Output file";
            // 
            // btnConvert
            // 
            this.btnConvert.Location = new System.Drawing.Point(100, 153);
            this.btnConvert.Name = "btnConvert";
            this.btnConvert.Size = new System.Drawing.Size(75, 23);
            this.btnConvert.TabIndex = 4;
            this.btnConvert.Text = "Convert";
            this.btnConvert.UseVisualStyleBackColor = true;
            this.btnConvert.Click += new System.EventHandler(this.btnConvert_Click);
            // 
            // btnPause
            // 
            this.btnPause.Location = new System.Drawing.Point(181, 153);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new System.Drawing.Size(75, 23);
            this.btnPause.TabIndex = 5;
            this.btnPause.Text = "Pause";
            this.btnPause.UseVisualStyleBackColor = true;
            this.btnPause.Click += new System.EventHandler(this.btnPause_Click);
            // 
            // btnResume
            // 
            this.btnResume.Location = new System.Drawing.Point(262, 153);
            this.btnResume.Name = "btnResume";
            this.btnResume.Size = new System.Drawing.Size(75, 23);
            this.btnResume.TabIndex = 6;
            this.btnResume.Text = "Resume";
            this.btnResume.UseVisualStyleBackColor = true;
            this.btnResume.Click += new System.EventHandler(this.btnResume_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(343, 153);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // pbMain
            // 
            this.pbMain.Location = new System.Drawing.Point(100, 108);
            this.pbMain.Name = "pbMain";
            this.pbMain.Size = new System.Drawing.Size(433, 23);
            this.pbMain.TabIndex = 8;
            // 
            // btnSelectInputFile
            // 
            this.btnSelectInputFile.Location = new System.Drawing.Point(521, 33);
            this.btnSelectInputFile.Name = "btnSelectInputFile";
            this.btnSelectInputFile.Size = new System.Drawing.Size(27, 23);
            this.btnSelectInputFile.TabIndex = 9;
            this.btnSelectInputFile.Text = "...";
            this.btnSelectInputFile.UseVisualStyleBackColor = true;
            this.btnSelectInputFile.Click += new System.EventHandler(this.btnSelectInputFile_Click);
            // 
            // btnSelectOutputFile
            // 
            this.btnSelectOutputFile.Location = new System.Drawing.Point(521, 69);
            this.btnSelectOutputFile.Name = "btnSelectOutputFile";
            this.btnSelectOutputFile.Size = new System.Drawing.Size(27, 23);
            this.btnSelectOutputFile.TabIndex = 10;
            this.btnSelectOutputFile.Text = "...";
            this.btnSelectOutputFile.UseVisualStyleBackColor = true;
            this.btnSelectOutputFile.Click += new System.EventHandler(this.btnSelectOutputFile_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(567, 207);
            this.Controls.Add(this.btnSelectOutputFile);
            this.Controls.Add(this.btnSelectInputFile);
            this.Controls.Add(this.pbMain);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnResume);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.btnConvert);
            this.Controls.Add(this.tbOutFile);
            this.Controls.Add(this.lblOutputFile);
            this.Controls.Add(this.tbInFile);
            this.Controls.Add(this.lblInFile);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Pdf6in";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
