/*
 * Collects PDF signing jobs from a single file, a folder, a wildcard pattern or a .txt list, and
 * stores them in a dictionary keyed by input path. It then runs numThreads worker threads that
 * repeatedly take an eligible job with GetNextJob, advance it through Job.ProcessOneStep, and then
 * either remove it (finished, stopped or out of attempts) or reschedule it WaitingTime seconds
 * later. A separate thread polls the server version every 300 ms; on the first failure it sets
 * ShouldStop, which ends every worker at its next loop check. CreateJobs must fill the dictionary
 * before Start, because Start blocks until all workers exit and a worker stops as soon as it finds
 * the dictionary empty. Each finished job's log records are merged into errors, and the outcome of
 * every job is folded into ExitStatusCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Resources;
using Microsoft.Win32;
using PDFSignCSCL.Properties;

namespace PDFSignCSCL
{
    /// <summary>
    /// Класс представляющий диспетчер задач для конвертации файлов
    /// </summary>
    public class JobsDispatcher
    {
        /// <summary>
        /// Assigned by Start and read by IsConnect; being static, it is shared by every dispatcher
        /// instance.
        /// </summary>
        public static RestHelper restHelper;
        /// <summary>
        /// Shared stop flag. It is set by the connection thread when the server is unreachable, or
        /// by a worker that finds no jobs left. Every worker and the connection thread check it on
        /// each loop.
        /// </summary>
        public bool ShouldStop = false;
        /// <summary>
        /// 0 means success and -1 means any failure. Other values come from a job's own
        /// ExitStatusCode; for example, Job sets 1 when it skips a locked file.
        /// </summary>
        public int ExitStatusCode = 0;

        private int _numThreads;
        private int _ProcessingTimeout;


        /// <summary>
        /// Keyed by Job.InputFile, so each input path is held once; adding it again re-queues the
        /// existing job in CreateJobs.
        /// </summary>
        private Dictionary<string, Job> jobs = new Dictionary<string,Job>();

        /// <summary>
        /// Dispatcher-level log. It receives its own records plus the records copied out of each
        /// job by AddError.
        /// </summary>
        internal List<ErrorRecord> errors = new List<ErrorRecord>();

        /// <summary>
        /// Максимальное количество одновременных конвертаций
        /// </summary>
        public int numThreads
        {
            get
            {
                // Any value of zero or less falls back to a single worker thread.
                if (_numThreads > 0)
                    return _numThreads;
                else
                    return 1;
            }
            set { _numThreads = value; }
        }
        /// <summary>
        /// Время в секундах, которое отводится на процесс конвертации
        /// </summary>
        public int ProcessingTimeout
        {
            get
            {
                // Any value of zero or less gives 120. Each Job receives this value at creation,
                // and its DownloadFile polls the server about once a second up to this count.
                if (_ProcessingTimeout > 0)
                    return _ProcessingTimeout;
                else
                    return 120;
            }
            set { _ProcessingTimeout = value; }
        }

        /// <summary>
        /// Default search pattern for folder scans; a wildcard input replaces it with its own
        /// file-name part.
        /// </summary>
        private string[] filters = { "*.pdf" };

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

        private void AddRecordToLog(int typeMessage, string errorKeyword, string shortText, string inFile, string profile, string errorMessage, string action, string endFolder)
        {

            // Worker threads and the connection thread can log at the same time, so appends are
            // serialized on the list itself.
            lock (errors)
            {
                ErrorRecord record = new ErrorRecord { TypeMessage = typeMessage, DateTime = DateTime.Now.ToString(), ErrorKeyword = errorKeyword, InFilePath = inFile, Profile = profile, ShortText = shortText, ErrorMessage = errorMessage, Action = action, EndFolderPath = endFolder };
                errors.Add(record);
            }
        }

        /// <summary>
        /// Copies every record of a finished or abandoned job into the dispatcher log. When
        /// addJobError is true, it first appends a record built from job.Error, because a stopped
        /// or exhausted job has not logged that message itself.
        /// </summary>
        private void AddError(Job job, bool addJobError)
        {         
            if (addJobError)
            {
                ErrorRecord jobError = new ErrorRecord
                {
                    TypeMessage = 1,
                    DateTime = DateTime.Now.ToString(),
                    ErrorKeyword = "ERROR",
                    InFilePath = job.InputFile,
                    Id = job.Id,
                    Profile = job.Profile,
                    ErrorMessage = job.Error,
                    Action = "",
                    EndFolderPath = ""
                };

                // Job.AddRecordToLog locks the same list, so the extra record is added under that
                // lock.
                lock (job.errors)
                {
                    job.errors.Add(jobError);
                }

            }

            // Records are copied one at a time, each under the dispatcher's own lock.
            foreach (var error in job.errors)
            {
                lock (errors)
                {
                    errors.Add(error);
                }
            }
        }


        /// <summary>
        /// Метод вызывается когда поток конвертации готов взять задачу на выполнение
        /// </summary>
        /// <returns>Возвращает следующую не обработанную задачу из массива</returns>
        internal Job GetNextJob()
        {

            // Choosing a job and setting Working happen under one lock, so two workers never
            // receive the same job.
            lock (jobs)
            {
                foreach (var entry in jobs.Values)
                {
                    // A job qualifies when it is not held by a worker, still has attempts left,
                    // and is either new or past its retry time. Example: CountAttempts 2,
                    // MaxAttempts 5, AllowedStartTime ten seconds ahead means the job is skipped
                    // until then.
                    if (!entry.Working && (((entry.CountAttempts > 0) && (entry.AllowedStartTime <= DateTime.Now)) || (entry.CountAttempts == 0)) && (entry.CountAttempts < entry.MaxAttempts))
                    {
                        // A ".lock" sibling is created by Job.UploadFile when a locked input is
                        // skipped. Such a job is handed out only once the input can be opened for
                        // writing again.
                        if (File.Exists(Path.Combine(Path.GetDirectoryName(entry.InputFile), Path.GetFileName(entry.InputFile) + ".lock")))
                        {
                            if (!Job.IsLocked(entry.InputFile))
                            {
                                // The Id is taken from ProcessId.Id only on the first hand-out,
                                // while it is still 0.
                                if (entry.Id == 0)
                                    entry.Id = ProcessId.Id;

                                entry.Working = true;
                                return entry;
                            }
                            else
                                continue;
                        }
                        else
                        {
                            if (entry.Id == 0)
                                entry.Id = ProcessId.Id;

                            entry.Working = true;
                            return entry;
                        }
                    }
                }
            }
                        
            // null means nothing is eligible right now; ProcessJobs then either stops (empty
            // dictionary) or asks again.
            return null;
        }

        internal void RemoveJob(Job job)
        {
            lock (jobs)
            {
                // Removal is by input path, which is the dictionary key.
                jobs.Remove(job.InputFile);
            }
        }

       

        /// <summary>
        /// Запуск сервиса
        /// </summary>
        public void Start(ref RestHelper restHelper)
        {
            JobsDispatcher.restHelper = restHelper;
            // CreateSubKey opens the key, or creates it if it does not exist, so reading LastJobID
            // works even on the first run.
            using (RegistryKey applicationKey = Registry.CurrentUser.CreateSubKey(PDFSignCSCL.Properties.Resources.RegistryKey + PDFSignCSCL.Properties.Resources.AppName))
            {
                // Defaults to 1 when no LastJobID has been stored yet.
                ProcessId.Id = Convert.ToInt32(applicationKey.GetValue("LastJobID", 1));
            }

            Thread checkingConnection = new Thread(TestingConnection);
            // Culture is copied so that resource strings logged from this thread use the same
            // language as the caller.
            checkingConnection.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            checkingConnection.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            checkingConnection.Start();

            // Blocks until every worker thread has ended, so Start returns only when processing is
            // over.
            RunConvertingThreads();
        }

        /// <summary>
        /// Runs until ShouldStop is set elsewhere, or until the first failed check. A failure stops
        /// all workers, logs ConnectionFalied and forces ExitStatusCode to -1.
        /// </summary>
        private void TestingConnection()
        {
            while (true)
            {
                if (this.ShouldStop)
                    break;

                if (!IsConnect())
                {
                    this.ShouldStop = true;
                    AddRecordToLog(1, "ERROR", "", "", "", PDFSignCSCL.Properties.Resources.ConnectionFalied, "", "");
                    ExitStatusCode = -1;
                    return;
                }
                Thread.Sleep(300);                
            }
        }


        /// <summary>
        /// Counts the server as reachable only when GetServerVersion neither throws nor returns a
        /// blank string.
        /// </summary>
        protected bool IsConnect()
        {
            try
            {
                string status = restHelper.GetServerVersion();
                if (String.IsNullOrWhiteSpace(status))
                {                    
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Основной метод, запускает потоки обработки задач и ожидает их завершения
        /// </summary>

        private void RunConvertingThreads()
        {             
           //Запуск потоков конвертации
            Thread[] ConvertingThreads = new Thread[numThreads];
            // Every worker runs the same ProcessJobs loop against the shared dictionary.
            for (int i = 0; i < numThreads; i++)
            {
                ConvertingThreads[i] = new Thread(ProcessJobs);
                ConvertingThreads[i].CurrentCulture = Thread.CurrentThread.CurrentCulture;
                ConvertingThreads[i].CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                ConvertingThreads[i].Start();
            }
            //Ждём окончания работы всех потоков
            while (true)
            {
                // Polls the threads every 500 ms instead of joining them; the loop ends when none
                // is alive.
                bool isFinished = true;
                for (int i = 0; i < numThreads; i++)
                {
                    if (ConvertingThreads[i].IsAlive)
                    {
                        isFinished = false;
                        break;
                    }
                }

                if (isFinished)
                    break;
                Thread.Sleep(500);
            }

            // Written only after all workers finish, so the next run starts from the last
            // ProcessId.Id value.
            using (RegistryKey applicationKey = Registry.CurrentUser.CreateSubKey(PDFSignCSCL.Properties.Resources.RegistryKey + PDFSignCSCL.Properties.Resources.AppName))
            {
                applicationKey.SetValue("LastJobID", ProcessId.Id);
            }
        }

        /// <summary>
        /// Accepts three source forms: a path with no extension, ".pdf" or ".*" goes straight to
        /// AddJobs; a ".txt" file is read as a list of inputs; any other extension is logged as a
        /// bad parameter. Each job created here gets 5 attempts and a 10-second retry delay.
        /// </summary>
        public void CreateJobs(string sourceFilePath, string destinationFilePath, string errFolder, string profile, bool subfolders, bool delInFile, bool skipLockedFile)
        {
            string inputpath = sourceFilePath;

            string outputpath = destinationFilePath;

            int MaxAttempts = 5;
            int WaitingTime = 10;

            List<Job> tempListFiles = new List<Job>();

            string exts = String.Empty;

            try
            {
                // If GetExtension throws, the error is logged and exts stays empty, which selects
                // the first branch below.
                exts = Path.GetExtension(sourceFilePath);
            }
            catch
            {
                AddRecordToLog(1, "ERROR", "", "", profile, PDFSignCSCL.Properties.Resources.ParameterSRC, "", ""); 
                ExitStatusCode = -1;
            }

            if (exts.ToUpper() == "" || exts.ToUpper() == ".PDF" || exts == ".*")
            {
                AddJobs(ref tempListFiles, exts, inputpath, outputpath, errFolder, subfolders, MaxAttempts, WaitingTime, profile, delInFile, skipLockedFile);
            }
            else if (exts.ToUpper() == ".TXT")
            {
                if (File.Exists(inputpath))
                {
                    try
                    {
                        foreach (string line in File.ReadLines(inputpath))
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                // Extended line format is "input;output". A line with only one
                                // non-empty part makes paths[1] throw; the catch below logs
                                // ParameterSRC and stops reading the remaining lines.
                                if (line.Contains(";")) //если строка имеет расширенный формат, т.е. содержит назначение файла
                                {
                                    string[] paths = line.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    inputpath = paths[0];
                                    outputpath = paths[1];
                                    exts = Path.GetExtension(inputpath);
                                    AddJobs(ref tempListFiles, exts, inputpath, outputpath, errFolder, subfolders, MaxAttempts, WaitingTime, profile, delInFile, skipLockedFile);

                                }
                                else
                                {
                                    exts = Path.GetExtension(line);

                                    // A plain line has no output, so AddJobs derives one from the
                                    // input path.
                                    AddJobs(ref tempListFiles, exts, line, "", errFolder, subfolders, MaxAttempts, WaitingTime, profile, delInFile, skipLockedFile);
                                }
                            }
                        }
                    }
                    catch
                    {
                        AddRecordToLog(1, "ERROR", "", "", profile, PDFSignCSCL.Properties.Resources.ParameterSRC, "", ""); 
                        ExitStatusCode = -1;
                    }
                }
                else
                {
                    AddRecordToLog(1, "ERROR", "", inputpath, profile, PDFSignCSCL.Properties.Resources.FileNotExist, "", ""); 
                    ExitStatusCode = -1;
                }
            }
            else
            {
                AddRecordToLog(1, "ERROR", "", inputpath, profile, PDFSignCSCL.Properties.Resources.ParameterSRC, "", ""); 
                ExitStatusCode = -1;
            }

            //Заполняет задачу
            foreach (Job item in tempListFiles)
            {
                lock (jobs)
                {
                    try
                    {
                        // Dictionary.Add throws ArgumentException when the input path is already
                        // queued; that case re-queues the existing job and discards the new one.
                        jobs.Add(item.InputFile, item);
                    }
                    catch (ArgumentException)
                    {
                        //повторная постановка задачи
                        jobs[item.InputFile].Error = "";
                        // Must follow the Error assignment, because Job's Error setter increments
                        // CountAttempts.
                        jobs[item.InputFile].CountAttempts = 0;
                        // Resets the job to collected, so Job.UploadFile will send the file again.
                        jobs[item.InputFile].Status = Job.jobStatus.collected;

                    }
                }
            }
        }
    

    /// <summary>
        /// Метод сканирует указанный, параметрами каталог на наличие файлов с указанным расширением
        /// и помещает их в перечень задачу с параметрами, полученными из аргументов командной строки
        /// </summary>
    /// <param name="TempListFiles">Временный список задач</param>
    /// <param name="ext">Ожидаемое расширение файла</param>
    /// <param name="inputpath">Каталог, в котором выполняется поиск файлов</param>
    /// <param name="outputpath">Каталог, в который преобразованные файлы будут сохраняться</param>
    /// <param name="errFolder">Каталог, в который будут перемещены файлы с ошибками</param>
    /// <param name="ProcessSubfolders">Признак, указывающий, нужно ли обрабатывать файлы в подкаталогах</param>
    /// <param name="MaxAttempts">Количество попыток выполнить задачу</param>
    /// <param name="WaitingTime">Время ожидания перед повторной попыткой</param>
    /// <param name="profile">Профиль конвертации, например: PDFA1a, Strip</param>
    /// <param name="delInFile">Нужно ли удалять входной файл</param>
    /// <param name="skipLockedFile">Нужно ли пропускать заблокированный файл</param>
                               
        private void AddJobs(ref List<Job> TempListFiles, string ext, string inputpath, string outputpath, string errFolder, bool ProcessSubfolders, int MaxAttempts, int WaitingTime, string profile, bool delInFile, bool skipLockedFile)
        {
            // Passed to Job. When non-empty, Job.DownloadFile rebuilds the output path with this
            // name and expands {date}, {time}, {origname}, {origext} and {profile}.
            string newFileName = string.Empty;

            bool isWildcard = false;

            if (inputpath.Contains("*") || inputpath.Contains("?"))
            {
                isWildcard = true;
            }
            

            // Single named PDF file.
            if (ext.ToUpper() == ".PDF" && !isWildcard)
            {
                if (String.IsNullOrWhiteSpace(outputpath))
                {
                    // With no output given, the extension text is replaced with ".pdf", so
                    // "C:\in\a.pdf" maps to itself. The result then overwrites the input, or goes
                    // to a numbered sibling such as "a_1.pdf" through Job.CopyFile when Overwrite
                    // is off.
                    outputpath = inputpath.Replace(Path.GetExtension(inputpath).ToLower(), ".pdf");
                }
                else
                {
                    // An output not ending in ".pdf" or ".{origext}" is treated as a folder:
                    // "D:\signed" becomes "D:\signed\a.pdf".
                    if ((Path.GetExtension(outputpath).ToLower() != ".pdf" && Path.GetExtension(outputpath).ToLower() != ".{origext}"))
                    {
                        outputpath = Path.Combine(outputpath, Path.GetFileName(inputpath));
                    }

                    // A concrete output name is kept as newFileName, so that Job can expand any
                    // variables in it at download time.
                    if (!outputpath.Contains("*") && !outputpath.Contains("?"))
                    {
                        newFileName = Path.GetFileName(outputpath);
                    }
                }

                if (outputpath.Contains("*") || outputpath.Contains("?"))
                {
                    // A wildcard in the output is replaced by the input's own file name in the
                    // output's folder.
                    outputpath = Path.Combine(Path.GetDirectoryName(outputpath), Path.GetFileName(inputpath));
                }

                // An input with a ".lock" sibling is not queued; it is logged as skipped instead.
                if (!File.Exists(Path.Combine(Path.GetDirectoryName(inputpath), Path.GetFileName(inputpath) + ".lock")))
                {

                    Job job = new Job(inputpath, outputpath, errFolder, profile, MaxAttempts, WaitingTime, ProcessingTimeout, delInFile, skipLockedFile, newFileName);

                    try
                    {
                        TempListFiles.Add(job);
                    }
                    catch
                    {}
                }
                else
                {
                    AddRecordToLog(1, "ERROR", Resources.LockIsExist, inputpath, profile, "", Resources.FileIsSkipped, "");
                }
            }
            else if (ext.ToUpper() == "" | isWildcard)
            {
                // An output with an extension is split into a folder and newFileName. For example,
                // "D:\out\{origname}_signed.pdf" gives folder "D:\out" and a name that Job expands
                // for each found file.
                if (!String.IsNullOrWhiteSpace(Path.GetExtension(outputpath)))
                {
                    newFileName = Path.GetFileName(outputpath);
                    outputpath = Path.GetDirectoryName(outputpath);
                }

                string[] filters = this.filters;
                if (isWildcard)
                {
                    // For "C:\in\inv*.pdf" the pattern "inv*.pdf" is searched in "C:\in".
                    filters = new string[] { Path.GetFileName(inputpath) };
                }


                foreach (string filter in filters)
                {
                    AddFilesToList(ref TempListFiles, inputpath, outputpath, filter, errFolder, ProcessSubfolders, MaxAttempts, WaitingTime, profile, delInFile, skipLockedFile, isWildcard, newFileName);
                }
            }
        }

        private void AddFilesToList(ref List<Job> TempListFiles, string inFolder, string outFolder, string filter, string errFolder, bool subfolders, int maxAttempts, int waitingTime, string profile, bool delInFile, bool skipLockedFile, bool isWildcard, string newFileName)
        {
            string[] files = null;
            
            try
            {
                // For a wildcard, inFolder holds the whole pattern, so only its directory part is
                // searched.
                files = Directory.GetFiles((isWildcard ? Path.GetDirectoryName(inFolder) : inFolder), filter, subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                // On failure files stays null, so nothing is queued from this folder.
                AddRecordToLog(1, "ERROR", "", inFolder, profile, ex.Message, "", "");
                ExitStatusCode = -1;
            }
            if (files != null)
            {
                foreach (string file in files)
                {
                    string OutputFolder = outFolder;

                    if (String.IsNullOrWhiteSpace(outFolder))//Если не указана выходная папка, то  файл будет спасан в той же папке что и исходный
                    {
                        // With no output folder, the signed file goes next to its source.
                        OutputFolder = Path.GetDirectoryName(file);
                    }
                    else if (subfolders)//Если процесс прошёл по подпапкам, то этот код воссоздаст дерево каталогов
                    {
                        // Mirrors the source tree: with in "C:\in" and out "D:\out", the file
                        // "C:\in\sub\a.pdf" maps to folder "D:\out\sub".
                        OutputFolder = Path.GetDirectoryName(file.Replace(isWildcard ? Path.GetDirectoryName(inFolder) : inFolder, outFolder));
                    }
                    
                    string newFileOutName = Path.GetFileName(file);

                    // Files with a ".lock" sibling are skipped and logged, as in AddJobs.
                    if (!File.Exists(Path.Combine(Path.GetDirectoryName(file), Path.GetFileName(file) + ".lock")))
                    {
                        Job job = new Job(file, Path.Combine(OutputFolder, newFileOutName), errFolder, profile, maxAttempts, waitingTime, ProcessingTimeout, delInFile, skipLockedFile, newFileName);

                        try
                        {
                            TempListFiles.Add(job);
                        }
                        catch
                        { }
                    }
                    else
                    {
                        AddRecordToLog(1, "ERROR", Resources.LockIsExist, file, profile, "", Resources.FileIsSkipped, "");
                    }
                }
            }
        }

        /// <summary>
        /// Метод проверяет список выполняющихся задач на наличие указанного статуса 
        /// </summary>
        /// <param name="TopStatus"></param>
        /// <returns>Если статус задачи меньше TopStatus, то возвращает true</returns>
        /// 

        private bool FindJob(Job.jobStatus TopStatus)
        {
            // Relies on the enum's declaration order: collected, stopped, uploaded, downloaded,
            // finished, error. For example, TopStatus finished matches any job not yet finished or
            // in error.
            foreach (KeyValuePair<string, Job> entry in jobs)
            {
                if (entry.Value.Status < TopStatus)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Worker loop: each pass takes one job, runs one upload-and-download step on it, and
        /// decides whether to drop it or retry it later.
        /// </summary>
        private void ProcessJobs()
        {
            while (true)
            {
                if (ShouldStop)
                {
                    // Stopping while jobs remain means they were never completed, so the run
                    // counts as failed.
                    if (jobs.Count > 0)// остановка при оставшихся задачах - потеря соединения
                        ExitStatusCode = -1;
                    return;
                }
                
                Job currentJob = GetNextJob();
                if (currentJob == null)
                {
                    // An empty dictionary ends this worker and, through ShouldStop, the other
                    // workers and the connection thread. If jobs remain but none is eligible, the
                    // loop goes straight back to GetNextJob.
                    if (jobs.Count == 0)
                    {
                        ShouldStop = true;
                        return;
                    }
                    continue;
                }

                currentJob.ProcessOneStep();

                // stopped means the file could not be used (missing or connection lost during
                // upload).
                if (currentJob.Status == Job.jobStatus.stopped)// при невозможности использовать файл
                {
                    ExitStatusCode = -1;
                }

                if (currentJob.Status == Job.jobStatus.stopped || currentJob.Status == Job.jobStatus.finished)
                {
                    // -1 from any job always wins; otherwise the first non-zero job code is kept.
                    // Example: 0, then a job with 1 gives 1, a later job with 0 keeps 1, and a job
                    // with -1 gives -1.
                    ExitStatusCode = ((currentJob.ExitStatusCode == -1) ? -1 : ((ExitStatusCode == 0) ? currentJob.ExitStatusCode : ExitStatusCode));
                    // Only stopped jobs need job.Error added as a record; finished jobs have
                    // already logged their own outcome.
                    AddError(currentJob, currentJob.Status == Job.jobStatus.stopped);
                    RemoveJob(currentJob);
                    
                }
                else
                {
                    // CountAttempts grows each time Job.Error is set, so repeated failures
                    // eventually exhaust MaxAttempts.
                    if (currentJob.CountAttempts >= currentJob.MaxAttempts)
                    {
                        ExitStatusCode = -1;

                        if (!String.IsNullOrWhiteSpace(currentJob.Error))
                        {
                            AddError(currentJob, true);
                        }
                        RemoveJob(currentJob);

                    }
                    else if (currentJob.CountAttempts < currentJob.MaxAttempts)
                    {
                        // The retry time is set under the dictionary lock, so GetNextJob sees a
                        // consistent entry.
                        lock (jobs)
                        {
                            jobs[currentJob.InputFile].AllowedStartTime = DateTime.Now.AddSeconds(currentJob.WaitingTime);
                            jobs[currentJob.InputFile].CountAttempts = currentJob.CountAttempts;
                        }
                        // Released last, so no worker can take the job before its retry time is
                        // set.
                        currentJob.Working = false;
                    }

                    currentJob = null;
                }
            }
        }
    }

}
