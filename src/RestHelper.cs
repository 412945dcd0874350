using System;
using System.Configuration;
using System.Net;
using RestSharp;
using ServiceReference;

namespace PDFSignCSCL
{
    /// <summary>
    /// Клиент REST для GFI-сервера подписи, адрес сервера задаётся настройкой ServerUrl в App.config
    /// </summary>
    public class RestHelper
    {
        private RestClient client = new RestClient(ConfigurationManager.AppSettings["ServerUrl"]);

        /// <summary>
        /// Получает версию сервера
        /// </summary>
        /// <returns>Версия сервера, при отсутствии ответа пустая строка</returns>
        public string GetServerVersion()
        {
            return client.Execute(new RestRequest("version", Method.GET)).Content;
        }

        /// <summary>
        /// Отправляет файл на подпись
        /// </summary>
        /// <returns>Идентификатор задания и количество страниц</returns>
        public UploadJobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPages, string additionalOutput, string label, int priority, byte[] data)
        {
            RestRequest request = new RestRequest("jobs", Method.POST);
            request.AddQueryParameter("ext", ext);
            request.AddQueryParameter("settings", settingsName);
            request.AddQueryParameter("gfi", gfiName);
            request.AddQueryParameter("maxPages", maxPages.ToString());
            request.AddQueryParameter("additionalOutput", additionalOutput);
            request.AddQueryParameter("label", label);
            request.AddQueryParameter("priority", priority.ToString());
            request.AddParameter("application/octet-stream", data, ParameterType.RequestBody);
            return Execute<UploadJobResult>(request);
        }

        /// <summary>
        /// Получает задание с сервера
        /// </summary>
        /// <param name="guid">Идентификатор задания</param>
        public JobInfo GetJob(string guid)
        {
            RestRequest request = new RestRequest("jobs/{guid}", Method.GET);
            request.AddUrlSegment("guid", guid);
            return Execute<JobInfo>(request);
        }

        /// <summary>
        /// Получает статус задания, при отсутствии ответа бросает исключение
        /// </summary>
        /// <param name="guid">Идентификатор задания</param>
        public int GetStatus(string guid)
        {
            return GetJob(guid).Status;
        }

        /// <summary>
        /// Скачивает подписанный файл
        /// </summary>
        /// <param name="guid">Идентификатор задания</param>
        /// <param name="index">Номер результата</param>
        /// <param name="removePadding">Не используется сервером</param>
        /// <returns>Содержимое файла, null если сервер не вернул результат</returns>
        public byte[] DownloadResult(string guid, int index, bool removePadding)
        {
            RestRequest request = new RestRequest("jobs/{guid}/results/{index}", Method.GET);
            request.AddUrlSegment("guid", guid);
            request.AddUrlSegment("index", index);
            IRestResponse response = client.Execute(request);
            return response.StatusCode == HttpStatusCode.OK ? response.RawBytes : null;
        }

        private T Execute<T>(RestRequest request) where T : new()
        {
            IRestResponse<T> response = client.Execute<T>(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException(response.ErrorMessage ?? response.StatusDescription);
            }
            return response.Data;
        }
    }
}
