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
        public string DateTime { get; set; }
        public string ErrorKeyword { get; set; }
        public string ShortText { get; set; }
        public string InFilePath { get; set; }
        public string Profile { get; set; }
        public int Id { get; set; }
        public string ErrorMessage { get; set; }
        public string Action { get; set; }
        public string EndFolderPath { get; set; }

        public override string ToString()
        {
            return string.Join(" | ", DateTime, TypeMessage, ErrorKeyword, Id, ShortText, InFilePath, Profile, ErrorMessage, Action, EndFolderPath);
        }
    }
}
