using System;
using System.IO;
using System.Collections.Generic;
using ServiceReference;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RestSharp;
using System.Threading;
using System.Xml.Serialization;
using PDFSignCSCL.Properties;

namespace PDFSignCSCL
{
    /// <summary>
    /// Класс задачи на подпись документов
    /// </summary>
    public class Job
    {
        /// <summary>
        /// GFI-сервер подписи
        /// </summary>
        /// 
        internal static RestHelper restHelper = PdfHelper.restHelper;

        /// <summary>
        /// Позволяет отсеять временные ошибки, и отложить задание на определённое время
        /// </summary>
        internal DateTime AllowedStartTime;

        /// <summary>
        /// Per-job log; the dispatcher copies these records into its own list when the job is
        /// removed.
        /// </summary>
        internal List<ErrorRecord> errors = new List<ErrorRecord>();

        private int _MaxAttempts;

        private int _WaitingTime;

        private string _Error;

        /// <summary>
        /// Number of UploadJobEx8 calls in progress across all jobs; changed only through
        /// Interlocked because several converting threads upload at once.
        /// </summary>
        static int _uploadCounter = 0;
        /// <summary>
        /// Метод сохраняет результаты работы в журнал ошибок записи в журнал обработки
        /// </summary>
        /// <param name="typeMessage">Тип сообщения - информация/ошибка/предупреждение - Information/Error/Warning</param>
        /// <param name="errorKeyword">Ключевое слова, например, "EXECUTE", "CANCEL", "RETRY"</param>
        /// <param name="shortText">Краткое описание</param>
        /// <param name="inFile">Путь к входному файлу</param>
        /// <param name="profile">Имя профиля конвертации</param>
        /// <param name="errorMessage">Текст сообщения</param>
        /// <param name="action">Дополнительный текст</param>
        /// <param name="endFolder">Папка назначения</param>
        /// 
        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {
            // The dispatcher also adds to this list from its worker threads, so both sides lock
            // it.
            lock (errors)
            {
                ErrorRecord record = new ErrorRecord
                {
                    TypeMessage = typeMessage,
                    DateTime = DateTime.Now.ToString(),
                    ErrorKeyword = errorKeyword,
                    ShortText = shortText,
                    InFilePath = inFile,
                    Profile = profile,
                    Id = this.Id,
                    ErrorMessage = errorMessage,
                    Action = action,
                    EndFolderPath = endFolder
                };
                errors.Add(record);
            }
        }

      
        /// <summary>
        /// Уникальный идентификатор задачи
        /// </summary>
        /// 

        internal int Id { get; set; }
        /// <summary>
        /// Код закрытия задания
        /// </summary>
        /// 
        internal int ExitStatusCode { get; set; }

        /// <summary>
        /// Путь к входному файлу
        /// </summary>
        internal string InputFile { get; set; }

        /// <summary>
        /// Путь к файлу с выходными данными
        /// </summary>
        internal string OutputFile { get; set; }

        /// <summary>
        /// Нужно ли перезаписывать данные в файле с выходными данными
        /// </summary>
        internal bool Overwrite { get; set; }

        /// <summary>
        /// Путь к папке, в которую будут скопированы исходные файлы, которые не обработались
        /// </summary>
        internal string ErrorFolder { get; set; }

        /// <summary>
        /// Имя профиля конвертации
        /// </summary>
        internal string Profile { get; set; }

        /// <summary>
        /// Нужно ли удалять входной файл после прохождения всех этапов
        /// </summary>
        internal bool DelInFile { get; set; }

        /// <summary>
        /// Нужно ли попытаться проигнорировать заблокированный файл
        /// </summary>
        internal bool SkipLockedFile { get; set; }

        /// <summary>
        /// Папка для промежуточного хранения документа
        /// </summary>
        internal string TempFolder { get; set; }

        /// <summary>
        /// Уникальный идентификатор, по которому потом будет получен обработанный файл
        /// </summary>
        internal string JobGuID { get; set; }

        /// <summary>
        /// Максимальное время ожидания обработки конвертации
        /// </summary>
        internal int ProcessingTimeout { get; set; }

        /// <summary>
        /// Имя файла, если задан новый
        /// </summary>
        internal string NewFileName { get; set; }

        /// <summary>
        /// Максимальное количество попыток
        /// </summary>

        internal int MaxAttempts
        {
            // Zero or a negative value means one attempt, so a job is always tried at least once.
            get
            {
                if (_MaxAttempts > 0)
                    return _MaxAttempts;
                else
                    return 1;
            }
            set { _MaxAttempts = value; }
        }

        

        /// <summary>
        /// Время, отведённое на ожидание попытки
        /// </summary>
        internal int WaitingTime
        {
            // Seconds added to the retry time by the dispatcher; zero or a negative value gives 10
            // seconds.
            get
            {
                if (_WaitingTime > 0)
                    return _WaitingTime;
                else
                    return 10;
            }
            set { _WaitingTime = value; }
        }

        /// <summary>
        /// Количество совершённых попыток
        /// </summary>
        internal int CountAttempts
        {
            get;
            set;
        }


        internal int Counter
        {
            get;
            set;
        }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        internal string Error
        {
            get
            {
                return _Error;
            }
            set
            {
                _Error = value;
                // Every assignment, even of an empty string, counts as an attempt; code that only
                // clears the message writes _Error directly so the count stays unchanged.
                CountAttempts++;
            }
        }
       
        /// <summary>
        /// Если задача взята ConvertingThread и в работе, то будет установлено в true
        /// </summary>
        internal bool Working
        {
            get; set;
        }

        internal jobStatus Status { get; set; }

        /// <summary>
        /// The dispatcher compares statuses with "&lt;" in FindJob, so the members must keep this
        /// order.
        /// </summary>
        internal enum jobStatus
        {
            collected,          // Этап выбора файлов на сканируемой папке
            stopped,            // Фаза ошибки загрузки файла на сервер
            uploaded,           // Фаза загрузки файла на сервер
            downloaded,         // Фаза скачивания файла с сервера
            finished,           // Окончание работы парсера по данному файлу 
            error               // Ошибка обработки файла
        }

        /// <summary>
        /// Non-positive maxAttempts and waitingTime are stored as given; the getters turn them into
        /// 1 and 10. Overwrite comes from the global PdfHelper setting, not a parameter.
        /// </summary>
        internal Job(string inputFile, string outputFile, string errorFolder,
            string profile, int maxAttempts, int waitingTime, int processingTimeout, bool delInFile, bool skipLockedFile, string newFileName)
        {

            InputFile = inputFile;
            DelInFile = delInFile;
            OutputFile = outputFile;
            ErrorFolder = errorFolder;
            Profile = profile;
            MaxAttempts = maxAttempts;
            WaitingTime = waitingTime;
            ProcessingTimeout = processingTimeout;
            SkipLockedFile = skipLockedFile;
            Overwrite = PdfHelper.Overwrite;
            NewFileName = newFileName;

            Status = jobStatus.collected;
            Working = false;
            // Sets the field directly so creating a job does not count as an attempt.
            _Error = "";
        }

        /// <summary>
        /// Метод заменяет фиксированные значения в строке с путем к файлу,
        /// путь к папке поступает из командной строки
        /// Возможные значения:
        /// {date} - текущая дата
        /// {time} - текущее время
        /// {origname} - исходное имя файла (без расширения)
        /// {origext} - исходное расширение
        /// {profile} - Имя профиля конвертации
        /// </summary>        
        /// <returns>Путь к папке</returns>
        /// 
        private string GetPathWithoutVariables(string path)
        {

            // The lowered copy only decides which placeholders occur; replacement runs on the
            // original path case-insensitively, so the rest keeps its case. Example:
            // "E:\out\{OrigName}.{origext}" for input "D:\in\Report.PDF" gives
            // "E:\out\Report.pdf".
            string pathForOut = path.ToLower();

            if (pathForOut.Contains("{date}"))
            {
                path = Regex.Replace(path, "{date}", DateTime.Now.ToString("yyyy.MM.dd"), RegexOptions.IgnoreCase);
            }

            if (pathForOut.Contains("{time}"))
            {
                // Dots instead of colons, which Windows does not allow in file names; milliseconds
                // keep two results in the same second apart.
                path = Regex.Replace(path, "{time}", DateTime.Now.ToString("HH.mm.ss.fff"), RegexOptions.IgnoreCase);

            }

            if (pathForOut.Contains("{origname}"))
            {
                path = Regex.Replace(path, "{origname}", Path.GetFileNameWithoutExtension(InputFile), RegexOptions.IgnoreCase);
            }

            if (pathForOut.Contains("{origext}"))
            {
                // Lowercased and without the leading dot, so "{origname}.{origext}" rebuilds the
                // original name.
                path = Regex.Replace(path, "{origext}", Path.GetExtension(InputFile).ToLower().TrimStart('.'), RegexOptions.IgnoreCase);
            }

            if (pathForOut.Contains("{profile}"))
            {
                path = Regex.Replace(path, "{profile}", this.Profile, RegexOptions.IgnoreCase);
            }

            return path;
        }

        /// <summary>
        /// Проверка файла на доступность к записи
        /// </summary>
        /// <param name="filePath">Имя файла</param>
        /// <returns>Флаг блокировки файла на запись</returns>
        /// 

        public static bool IsLocked(string filePath)
        {
            // A missing file also counts as locked.
            FileInfo file = new FileInfo(filePath);
            if (file.Exists)
            {
                try
                {
                    // Opening for write fails while another process holds the file without write
                    // sharing, and for a read-only file; nothing is written and an existing file
                    // is not truncated.
                    using (FileStream stream = File.OpenWrite(filePath))
                    {
                        stream.Close();
                    }
                    return false;
                }
                catch
                {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Проверка на атрибуты файла, если он только для чтения, то он будет помечен к обработке с ошибкой
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// 
        private bool IsFileReadOnly(string filePath)
        {
            FileInfo file = new FileInfo(filePath);
            return file.IsReadOnly;
        }

        /// <summary>
        /// Метод помещает файл в очередь конвертации путём чтения файла и
        /// отправки его на сервер вызовом UploadJobEx8
        /// </summary>
        /// 

        internal void UploadFile()
        {

            // Only collected jobs are uploaded; a job left at uploaded after a failed download
            // goes straight to polling on the next step.
            if (this.Status != jobStatus.collected)
            {
                return;
            }
            //если входного файла нет, то установить задаче это статус
            if (!File.Exists(InputFile))
            {
                // Assigning Error counts an attempt; the stopped status makes the dispatcher
                // remove the job and set exit code -1.
                Error = PDFSignCSCL.Properties.Resources.FileNotExist;
                Status = jobStatus.stopped;
                return;
            }

            // Clearing read-only must come before IsLocked, which would otherwise report a
            // read-only file as locked; a failure here is ignored and IsLocked decides.
            if (IsFileReadOnly(InputFile))
            {
                try
                {
                    File.SetAttributes(InputFile, FileAttributes.Normal);
                }
                catch { }
            }



            // The marker name is the full file name plus ".lock", e.g. "a.pdf.lock"; the
            // dispatcher and AddJobs use the same rule.
            string lockFilePath = Path.Combine(Path.GetDirectoryName(InputFile), Path.GetFileName(InputFile) + ".lock");

            if (IsLocked(InputFile))
            {
                // With SkipLockedFile the file is abandoned: a marker is left so later runs skip
                // it at collection, and the job ends with exit code 1, which the dispatcher keeps
                // only if no other job set a non-zero code.
                if (SkipLockedFile)
                {
                    try
                    {
                        if (!File.Exists(lockFilePath))
                        {
                            File.Create(lockFilePath).Dispose();
                        }
                    }
                    catch { }

                    ExitStatusCode = 1;
                    Status = jobStatus.finished;
                    AddRecordToLog(2, "ERROR", PDFSignCSCL.Properties.Resources.FileIsBlocked, InputFile, Profile, "Ok", PDFSignCSCL.Properties.Resources.LockFileIsCreated, "");
                    return;
                }
                else
                {
                    // Error is not assigned, so this does not count as an attempt; with
                    // CountAttempts still 0 the dispatcher hands the job out again at once, and it
                    // repeats until the file is free.
                    Thread.Sleep(100);
                    return;
                }
            }

            try
            {
                int maxPages = -1;

                string label = Path.GetFileName(InputFile);

                string ext = Path.GetExtension(InputFile).ToLower().TrimStart('.');

                UploadJobData data = new UploadJobData { Ext = ext, SettingsName = Profile, MaxPages = maxPages, Label = label, FilePath = InputFile, Priority=5, GfiName="" };

                // UploadJob swallows its own failures and leaves JobGuID unchanged when the server
                // returns no GUID or zero pages, so the status query below is what tells whether
                // the upload took.
                UploadJob(data);

                // 0 means the status query threw; 1 to 5 are treated as accepted, 6 and above as a
                // signing error.
                int restJobStatus = GetStatus();

                //Если ошибка соединения, то сделать задание stopped
                if (restJobStatus == 0)
                {
                    Error = PDFSignCSCL.Properties.Resources.strConnectionFailed;
                    Status = jobStatus.stopped;
                    return;
                }
                // The input is moved to ErrorFolder and the job finishes with exit code -1.
                if (restJobStatus >= 6)
                {
                    Error = PDFSignCSCL.Properties.Resources.ErrorSigning;

                    try
                    {
                        Status = jobStatus.finished;
                        MoveToErrorFolder(Error);
                        ExitStatusCode = -1;
                        return;
                    }
                    catch { }
                }

                if (restJobStatus > 0 & restJobStatus < 6)
                {
                    // Clears the message without counting an attempt.
                    _Error = string.Empty;
                    AddRecordToLog(2, "EVENT", PDFSignCSCL.Properties.Resources.eventUploaded, InputFile, Profile, "Ok", "", "");
                    Status = jobStatus.uploaded;
                }
            }
            catch (Exception restError)
            {
                // Status stays collected, so the dispatcher retries after WaitingTime until
                // MaxAttempts is reached.
                Error = restError.Message;
            }
        }

        /// <summary>
        /// Метод проверяет статус задачи на сервере,
        /// если результат уже готов, то сохранить в виде PDF-файла по пути OutputFile
        /// </summary>

        internal void DownloadFile()
        {
            if (Status == jobStatus.uploaded)
            {

                int restJobStatus = GetStatus();

                int timeOut = 0;

                // Polls once a second while the server reports 1 to 3. With ProcessingTimeout 120
                // the loop sleeps at most 121 times, so the wait can run a little over two
                // minutes; a status of 0 ends the loop at once.
                while (timeOut <= ProcessingTimeout && restJobStatus != 0 && restJobStatus < 4)
                {
                    Thread.Sleep(1000);
                    timeOut++;
                    restJobStatus = GetStatus();
                }

                // 4 is the only status with a result to fetch; 5 also ends the wait and falls to
                // the time-limit branch below.
                if (restJobStatus == 4)
                {
                    bool removePadding = false;
                    byte[] result = restHelper.DownloadResult(JobGuID, 0, removePadding);
                    // An empty result counts an attempt and leaves the status at uploaded, so the
                    // next step polls and downloads again.
                    if (result == null || result.Length == 0)
                    {
                        Error = PDFSignCSCL.Properties.Resources.DownloadFailed;
                        return;
                    }

                    try
                    {

                        // Only a name given on the command line has its placeholders expanded; it
                        // replaces the file name of OutputFile and keeps its folder.
                        if (!string.IsNullOrWhiteSpace(NewFileName))//Если программе передан новый файл то полный путь будет последним
                        {
                            OutputFile = GetPathWithoutVariables(Path.Combine(Path.GetDirectoryName(OutputFile), NewFileName));
                        }

                        string OutputFolder = Path.GetDirectoryName(OutputFile);

                        if (!Directory.Exists(OutputFolder))
                        {
                            Directory.CreateDirectory(OutputFolder);
                        }

                        // Checked before writing so an overwrite can be logged.
                        bool outputExists = File.Exists(OutputFile);

                        CopyFile(result, OutputFile, Overwrite);

                        Status = jobStatus.downloaded;

                        _Error = string.Empty;
                        AddRecordToLog(2, "EVENT", PDFSignCSCL.Properties.Resources.eventDownload, InputFile, Profile, "Ok", "", Path.GetDirectoryName(OutputFile));

                        if (outputExists && Overwrite)
                        {
                            AddRecordToLog(2, "EVENT", PDFSignCSCL.Properties.Resources.FileIsOverwritten, InputFile, Profile, "Ok", "", Path.GetDirectoryName(OutputFile));
                        }

                        
                    }
                    catch (Exception ex)
                    {
                        Error = ex.Message;
                    }
                }
                else if (restJobStatus >= 6)
                {
                    AddRecordToLog(1, "ERROR", PDFSignCSCL.Properties.Resources.DownloadFailed, InputFile, Profile, restHelper.GetJob(JobGuID).Errors, "", "");
                    Status = jobStatus.error;
                }
                else if (restJobStatus == 0)
                {
                    AddRecordToLog(1, "ERROR", "", InputFile, Profile, PDFSignCSCL.Properties.Resources.strConnectionFailed, "", "");
                    Status = jobStatus.error;
                    Thread.Sleep(500);
                }
                else
                {
                    AddRecordToLog(1, "ERROR", "", InputFile, Profile, PDFSignCSCL.Properties.Resources.TimeLimitExceeded, "", "");
                    Status = jobStatus.error;
                }
            }

            if (Status == jobStatus.downloaded)
            {
                try
                {
                    // The input is kept when the result was written over it (same path ignoring
                    // case, with Overwrite on), since deleting it would delete the result.
                    if (InputFile.ToUpper() != OutputFile.ToUpper() || !Overwrite)
                    {
                        if (DelInFile)
                        {
                            File.Delete(InputFile);
                            AddRecordToLog(2, "EVENT", PDFSignCSCL.Properties.Resources.eventDeleted, InputFile, Profile, "Ok", "", "");
                        }
                    }
                    Status = jobStatus.finished;
                    _Error = string.Empty;
                    // A finished job starts from zero attempts in case the dispatcher requeues the
                    // same path.
                    CountAttempts = 0;
                }
                catch (Exception ex)
                {
                    // A failed delete leaves the status at downloaded, so the next step skips
                    // upload and download and retries only the delete.
                    Error = ex.Message;
                }
            }

            // Every error branch above ends here in the same call: the job finishes with exit code
            // -1.
            if (Status == jobStatus.error)
            {
                Status = jobStatus.finished;
                ExitStatusCode = -1;
            }
        }

        private void CopyFile(byte[] data, string outFile, bool overwrite = true)
        {
            string folder = Path.GetDirectoryName(outFile);
            
            if (!Directory.Exists(folder))
            {
                // A failure here is left to WriteAllBytes, which then throws and fails the
                // download step.
                try
                {
                    Directory.CreateDirectory(folder); 
                }
                catch
                {
                }
            }

            if (!overwrite)
            {
                if (File.Exists(outFile))
                {
                    // With overwrite off an existing name gets a numeric suffix: if "a.pdf" and
                    // "a_1.pdf" exist, the result goes to "a_2.pdf".
                    int i = 0;
                    string temp;
                    do
                    {
                        i++;
                        temp = Path.Combine(Path.GetDirectoryName(outFile), Path.GetFileNameWithoutExtension(outFile) + "_" + (i).ToString() + Path.GetExtension(outFile));
                    }
                    while (File.Exists(temp));

                    outFile = temp;
                }

                if (!Directory.Exists(Path.GetDirectoryName(outFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                }
            }

            // With overwrite on, an existing file is replaced.
            File.WriteAllBytes(outFile, data);
        }

        /// <summary>
        /// Перемещает исходный файл в папку ошибок
        /// </summary>
        /// <param name="error">Сообщение об ошибке</param>
        /// 

        private void MoveToErrorFolder(string error)
        {

            // A folder that cannot be created sets Error, which counts an attempt, and leaves the
            // input in place.
            try
            {
                if (!Directory.Exists(ErrorFolder))
                {
                    Directory.CreateDirectory(ErrorFolder);
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return;
            }

            try
            {              
                // Copy then delete, so the input is removed only after the copy exists; any
                // failure here is silent and writes no log record.
                File.Copy(InputFile, Path.Combine(ErrorFolder, Path.GetFileName(InputFile)), true);
                File.Delete(InputFile);
                AddRecordToLog(1, "ERROR", "", InputFile, Profile, error, PDFSignCSCL.Properties.Resources.MovedToErrorFolder, ErrorFolder);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Request parameters for UploadJobEx8; unset strings default to empty.
        /// </summary>
        private class UploadJobData
        {
            public string Ext { get; set; }
            public string SettingsName { get; set; }
            public int MaxPages { get; set; }
            public string AdditionalOutput { get; set; }
            public string Label { get; set; }

            public string FilePath { get; set; }
            public int Priority { get; set; }
            public string GfiName { get; set; }

            public UploadJobData()
            {
                Ext = "";
                SettingsName = "";
                AdditionalOutput = "";
                Priority = 5;
                GfiName = "";
            }
        }

        private void UploadJob(UploadJobData data)
        {
            // The decrement in finally keeps the counter balanced even when reading the file or
            // the call throws.
            IncrementUploadCounter();

            try
            {
                // The whole file is read into memory and the extension is sent uppercased, e.g.
                // "PDF".
                UploadJobResult res = restHelper.UploadJobEx8(data.Ext.ToUpper(), data.SettingsName, data.GfiName, data.MaxPages, data.AdditionalOutput, data.Label, data.Priority, File.ReadAllBytes(data.FilePath));

                if (!string.IsNullOrEmpty(res.JobGuid) && res.PageCount > 0)
                {
                    JobGuID = res.JobGuid;                                           
                }
            }
            catch
            {}
            finally
            {
                DecrementUploadCounter();
            }    
}

        private static void IncrementUploadCounter()
        {
            Interlocked.Increment(ref _uploadCounter);
        }

        private static void DecrementUploadCounter()
        {
            Interlocked.Decrement(ref _uploadCounter);
        }

        /// <summary>
        /// Заменяет недопустимые символы в имени файла на "_"
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Имя файла без недопустимых символов</returns>
        private string CheckFileName(string fileName)
        {
            // Replaces both invalid file-name and invalid path characters, e.g. "a:b?.pdf" gives
            // "a_b_.pdf".
            string result = fileName;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(c.ToString(), "_");
            }
            foreach (char c in Path.GetInvalidPathChars())
            {
                result = result.Replace(c.ToString(), "_");
            }
            return result;
        }


        /// <summary>
        /// Метод выполняет один шаг обработки задачи: отправку файла и получение результата
        /// </summary>
        internal void ProcessOneStep()
        {
            // Both steps run in one call; each checks Status first, so the download part does
            // nothing unless the upload reached uploaded.
            this.UploadFile();
            this.DownloadFile();
        }

        /// <summary>
        /// Функция обращется получает статус задачи Job на сервере GFI по идентификатору
        /// </summary>
        /// <returns>Код статуса задачи, в случае ошибки 0</returns>
        /// 

        private int GetStatus()
        {
            try
            {
                // Any exception becomes 0, which callers treat as a connection failure.
                return restHelper.GetStatus(JobGuID);
            }
            catch
            {
                return 0;
            }            
        }
    }
}
