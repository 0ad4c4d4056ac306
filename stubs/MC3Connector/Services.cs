// Replacement for the MC3 connector SDK (not served here): the MC3 API client. Each call sends the
// bearer token, fills its out value from the JSON answer, and returns false with the reason in
// the OperationResult when the call fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MC3.MCConnector.ApiClient.Model.Common;
using MC3.MCConnector.ApiClient.Model.MEP;
using MC3.MCConnector.ApiClient.Serialization;
using MC3.MCConnector.Common.Enums;
using MC3.MCConnector.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MC3.MCConnector.Common.Services
{
    public class MC3ApiService
    {
        private readonly string _apiUrl;
        private readonly string _accessToken;
        private readonly ProjectSourceId _source;

        public MC3ApiService(string apiUrl, string accessToken, ProjectSourceId source)
        {
            _apiUrl = apiUrl.TrimEnd('/');
            _accessToken = accessToken;
            _source = source;
        }

        private bool Send(HttpMethod method, string path, object body, OperationResult result, out byte[] answer)
        {
            answer = null;
            try
            {
                using (var http = new HttpClient())
                {
                    var request = new HttpRequestMessage(method, _apiUrl + path);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    request.Headers.Add("X-Project-Source", _source.ToString());
                    if (body != null)
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    var response = http.SendAsync(request).Result;
                    result.StatusCode = (int)response.StatusCode;
                    answer = response.Content.ReadAsByteArrayAsync().Result;
                    if (response.IsSuccessStatusCode) return true;
                    result.Message = $"{method} {path}: HTTP {(int)response.StatusCode} {Encoding.UTF8.GetString(answer)}";
                    return false;
                }
            }
            catch (Exception ex)
            {
                result.Message = $"{method} {path}: {ex.GetBaseException().Message}";
                return false;
            }
        }

        private bool Get<T>(string path, out T value, OperationResult result, params JsonConverter[] converters)
        {
            value = default;
            if (!Send(HttpMethod.Get, path, null, result, out var answer)) return false;
            try
            {
                value = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(answer), converters);
                return true;
            }
            catch (JsonException ex)
            {
                result.Message = $"GET {path}: {ex.Message}";
                return false;
            }
        }

        private static string Escape(string s) => Uri.EscapeDataString(s ?? "");

        private bool GetEntities<T>(string designModelId, int revisionNumber, string entityType, out List<T> entities, OperationResult result)
        {
            entities = null;
            if (!GetEntitiesFromDesignModel(designModelId, new List<string> { entityType }, revisionNumber, out var all, result)) return false;
            entities = all.OfType<T>().ToList();
            return true;
        }

        public bool GetMC3User(out User user, OperationResult result) => Get("/user", out user, result);

        public bool GetMC3Projects(out List<Project> projects, OperationResult result) => Get("/projects", out projects, result);

        /// <summary>
        /// The project's design models, kept to one discipline and to names containing nameFilter
        /// when those are given.
        /// </summary>
        public bool GetDesignModels(string projectId, out List<DesignModelInfo> designModels, string disciplineId, string nameFilter, OperationResult result)
        {
            if (!Get($"/projects/{Escape(projectId)}/designmodels", out designModels, result)) return false;
            designModels = designModels
                .Where(m => string.IsNullOrEmpty(disciplineId) || m.DisciplineId == disciplineId)
                .Where(m => string.IsNullOrEmpty(nameFilter) || (m.Name ?? "").Contains(nameFilter))
                .ToList();
            return true;
        }

        public bool GetRevisions(string designModelId, out List<Revision> revisions, bool latestOnly, OperationResult result)
        {
            if (!Get($"/designmodels/{Escape(designModelId)}/revisions", out revisions, result)) return false;
            if (latestOnly && revisions.Any())
                revisions = revisions.OrderByDescending(r => r.Number).Take(1).ToList();
            return true;
        }

        public bool GetEntitiesFromDesignModel(string designModelId, List<string> entityTypes, int revisionNumber, out List<IMC3Entity> entities, OperationResult result)
            => Get($"/designmodels/{Escape(designModelId)}/revisions/{revisionNumber}/entities?types={Escape(string.Join(",", entityTypes))}",
                out entities, result, new MC3EntityConverter());

        public bool GetStoreysFromDesignModel(string designModelId, out List<McBuildingStorey> storeys, int revisionNumber, OperationResult result)
            => GetEntities(designModelId, revisionNumber, "mcBuildingStorey", out storeys, result);

        public bool GetServiceAhus(string designModelId, int revisionNumber, out List<McServiceAhu> ahus, OperationResult result)
            => GetEntities(designModelId, revisionNumber, "mcServiceAhu", out ahus, result);

        public bool GetSpaces(string designModelId, int revisionNumber, out List<McSpace> spaces, OperationResult result)
            => GetEntities(designModelId, revisionNumber, "mcSpace", out spaces, result);

        public bool GetAttachment(string designModelId, string entityType, string entityId, string attachmentName, int revisionNumber, ref byte[] data, OperationResult result)
        {
            if (!Send(HttpMethod.Get, $"/designmodels/{Escape(designModelId)}/revisions/{revisionNumber}/entities/{Escape(entityType)}/{Escape(entityId)}/attachments/{Escape(attachmentName)}",
                    null, result, out var answer))
                return false;
            data = answer;
            return true;
        }

        /// <summary>
        /// Opens a transaction on the design model; its id, or null when the call fails.
        /// </summary>
        public string StartTransaction(string designModelId, string description, bool draft, string comment, OperationResult result)
        {
            if (!Send(HttpMethod.Post, $"/designmodels/{Escape(designModelId)}/transactions",
                    new { description, draft, comment }, result, out var answer))
                return null;
            return (string)JObject.Parse(Encoding.UTF8.GetString(answer))["id"];
        }

        public bool GetTransactionStatus(string designModelId, string transactionId, out string status, OperationResult result)
        {
            status = null;
            if (!Get($"/designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}", out JObject answer, result)) return false;
            status = (string)answer["status"];
            return true;
        }

        public bool UpdateEntities(string designModelId, string transactionId, List<object> updateData, out List<string> updatedIds, OperationResult result)
        {
            updatedIds = null;
            if (!Send(HttpMethod.Put, $"/designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/entities", updateData, result, out var answer))
                return false;
            updatedIds = JObject.Parse(Encoding.UTF8.GetString(answer))["updated"]?.ToObject<List<string>>() ?? new List<string>();
            return true;
        }

        public bool EndTransaction(string designModelId, string transactionId, OperationResult result)
            => Send(HttpMethod.Post, $"/designmodels/{Escape(designModelId)}/transactions/{Escape(transactionId)}/end", null, result, out _);
    }
}
