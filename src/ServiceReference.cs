namespace ServiceReference
{
    /// <summary>
    /// Ответ GFI-сервера на загрузку файла
    /// </summary>
    public class UploadJobResult
    {
        /// <summary>
        /// Идентификатор задания на сервере
        /// </summary>
        public string JobGuid { get; set; }

        /// <summary>
        /// Количество страниц в документе
        /// </summary>
        public int PageCount { get; set; }
    }

    /// <summary>
    /// Задание на GFI-сервере
    /// </summary>
    public class JobInfo
    {
        /// <summary>
        /// Идентификатор задания на сервере
        /// </summary>
        public string JobGuid { get; set; }

        /// <summary>
        /// Статус задания: 4 - результат готов, 6 - ошибка
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Описание ошибок задания
        /// </summary>
        public string Errors { get; set; }
    }
}
