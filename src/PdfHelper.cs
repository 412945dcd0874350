using System.Threading;

namespace PDFSignCSCL
{
    /// <summary>
    /// Общие параметры запуска, задаются до создания задач
    /// </summary>
    internal static class PdfHelper
    {
        /// <summary>
        /// GFI-сервер подписи
        /// </summary>
        internal static RestHelper restHelper;

        /// <summary>
        /// Нужно ли перезаписывать существующие выходные файлы
        /// </summary>
        internal static bool Overwrite;
    }

    /// <summary>
    /// Счётчик идентификаторов задач, последнее значение хранится в реестре (LastJobID)
    /// </summary>
    internal static class ProcessId
    {
        private static int _Id;

        /// <summary>
        /// Чтение выдаёт следующий идентификатор задачи, запись задаёт последний выданный
        /// </summary>
        internal static int Id
        {
            get { return Interlocked.Increment(ref _Id); }
            set { _Id = value; }
        }
    }
}
