namespace PDFSignCSCL
{
    /// <summary>
    /// Запись журнала обработки
    /// </summary>
    public class ErrorRecord
    {
        /// <summary>
        /// Тип сообщения: 1 - ошибка, 2 - информация
        /// </summary>
        public int TypeMessage { get; set; }

        /// <summary>
        /// Дата и время записи
        /// </summary>
        public string DateTime { get; set; }

        /// <summary>
        /// Ключевое слово, например, "ERROR", "EVENT"
        /// </summary>
        public string ErrorKeyword { get; set; }

        /// <summary>
        /// Краткое описание
        /// </summary>
        public string ShortText { get; set; }

        /// <summary>
        /// Путь к входному файлу
        /// </summary>
        public string InFilePath { get; set; }

        /// <summary>
        /// Имя профиля подписи
        /// </summary>
        public string Profile { get; set; }

        /// <summary>
        /// Идентификатор задачи
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Дополнительный текст
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Папка назначения
        /// </summary>
        public string EndFolderPath { get; set; }

        /// <summary>
        /// Строка журнала: все поля записи через " | "
        /// </summary>
        public override string ToString()
        {
            return string.Join(" | ", DateTime, TypeMessage, ErrorKeyword, Id, ShortText, InFilePath, Profile, ErrorMessage, Action, EndFolderPath);
        }
    }
}
