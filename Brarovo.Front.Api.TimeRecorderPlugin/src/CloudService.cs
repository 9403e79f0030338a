/*
 * Receives time-recorder commands from the cloud, checks their JSON and hands each to a Worker,
 * then posts status reports back through a CloudApiClient. When built with a worker, it subscribes
 * to the worker's status event and makes a handshake call before any request is served. A request
 * goes from TimeRecorder to ParseRequest, which reads requestId, command and data, locks the
 * worker for that id, calls the matching worker method and unlocks it afterwards. Status reports,
 * whether raised by the worker or built from parsing errors, go through SendStatus, which posts
 * them on a background task without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using Brarovo.Front.Api.TimeRecorderPlugin.Cloud;

namespace Brarovo.Front.Api.TimeRecorderPlugin
{
    /// <summary>
    /// Signature for handlers that receive a status to report; Worker_SendStatusEvent below has
    /// this shape.
    /// </summary>
    [UsedImplicitly]
    [PublicAPI]
    public delegate void SendStatusDelegate(StatusResponseCloud responseCloud);
}

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    /// <summary>
    /// callback class for api
    /// </summary>
    [UsedImplicitly]
    public class CloudService : ICloudServiceFactory
    {
        /// <summary>
        /// Assigned only when the constructor runs with startWorker true; otherwise it stays null.
        /// </summary>
        private Worker worker;
        /// <summary>
        /// Relative paths passed to CallWebAndGetStream: one for the startup handshake and one for
        /// every status post.
        /// </summary>
        private const string HandshakeLink = @"/api/internal/attendance/time-recorder/handshake";
        private const string StatusLink = @"/api/internal/attendance/time-recorder/set-status";
        /// <summary>
        /// One client is shared by the handshake and all status posts, including posts running at
        /// the same time on separate background tasks.
        /// </summary>
        readonly CloudApiClient _cloudClient = new CloudApiClient();
        
        /// <summary>
        /// creating new endpoint for front-proxy and new worker
        /// </summary>
        public CloudService(bool startWorker = true)
        {
            // With startWorker false the instance has no worker, no event subscription and no
            // handshake.
            if (!startWorker) return;
            PluginContext.Log.Info("Creating endpoint CloudService...");
            worker = new Worker();
            // The subscription must exist before any command reaches the worker, so that statuses
            // the worker raises are forwarded to the cloud.
            worker.SendStatusEvent += Worker_SendStatusEvent;
            // Runs synchronously with no catch, so a failed handshake call throws out of the
            // constructor.
            HandshakeAction();
            PluginContext.Log.Info("CloudService endpoint created");
        }

        /// <summary>
        /// Рабочий сервис (с Worker) для CloudContext.Register.
        /// </summary>
        public T CreateService<T>() => (T)(object)new CloudService();

        /// <summary>
        /// Posts an empty object to the handshake path, reads the whole response as text and only
        /// logs it; nothing in the response is checked or kept.
        /// </summary>
        private void HandshakeAction()
        {
            string response = string.Empty;
            object dataObj = new object();

            using (
                var t =
                _cloudClient.CallWebAndGetStream(HandshakeLink, dataObj)
            )
            using (StreamReader rd = new StreamReader(t))
            {
                response = rd.ReadToEnd();
                PluginContext.Log.Info(response);
            }
        }

        /// <summary>
        /// This function asynchronously sends JSON with the result of command execution
        /// </summary>
        private void SendStatus(StatusResponseCloud responseCloud)
        {
            // The post runs on a thread-pool task and SendStatus returns at once, so callers such
            // as ParseRequest's catch blocks are never held up by the network call.
            var res = Task.Run(
                        () =>
                        {
                            PluginContext.Log.Info(
                                $"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}):: started");
                            string response = string.Empty;
                            // Errors from the post are caught and logged inside the task, so they
                            // do not reach the continuation below as a faulted task.
                            try
                            {
                                PluginContext.Log.Info(
                                    $"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) => ::{responseCloud.ToJson()}");
                                PluginContext.Log.Info(
                                    $"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) StatusResponseCloud is null");
                                // The status object is the request body; the reply stream is read
                                // to the end only so it can be logged.
                                using (var t = _cloudClient.CallWebAndGetStream(StatusLink, responseCloud))
                                using (StreamReader rd = new StreamReader(t))
                                {
                                    response = rd.ReadToEnd();
                                    PluginContext.Log.Info($"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) <= :: {response}");
                                }
                            }
                            catch (Exception ex)
                            {
                                PluginContext.Log.Error($"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) <= :: Exception. {ex.Message}", ex);
                            }
                        });

            // The continuation only logs the task's final state; nothing waits on it or on the
            // task.
            res.ContinueWith(
                act =>
                {
                    if (act.IsCanceled)
                    {
                        PluginContext.Log.Error(
                            $"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) <= :: Operation canceled. {act?.Exception?.Message}", act?.Exception);
                    }

                    if (act.IsFaulted)
                    {
                        PluginContext.Log.Error(
                            $"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) <= :: Operation faulted. {act?.Exception?.Message}", act?.Exception);
                    }

                    // IsCompleted is true for any final state, so this message is also logged
                    // after the canceled or faulted messages.
                    if (act.IsCompleted)
                    {
                        PluginContext.Log.Info($"SendStatus ({responseCloud?.RequestId ?? "bad requestId"}) <= :: Operation completed.");
                    }
                });
        }

        /// <summary>
        /// Bridges the worker's status event to SendStatus; the finished message means the post was
        /// started, not that it was delivered.
        /// </summary>
        private void Worker_SendStatusEvent(StatusResponseCloud responseCloud)
        {
            PluginContext.Log.Info($"Worker_SendStatusEvent {responseCloud.RequestId} :: started.");
            SendStatus(responseCloud);
            PluginContext.Log.Info($"Worker_SendStatusEvent {responseCloud.RequestId} :: finished.");
        }

        /// <summary>
        /// entry point for external request
        /// </summary>
        [CloudOperation]
        public void TimeRecorder(object request)
        {
            // The incoming object is serialized back to a JSON string so that ParseRequest handles
            // it the same way as a raw string.
            PluginContext.Log.Info($"CloudService_TimeRecorder :: =>\n{request.ToJson()}");
            ParseRequest(request.ToJson());
        }
        /// <summary>
        /// Request string check and execution
        /// </summary>
        public void ParseRequest(string request)
        {
            // Kept outside the try so the catch blocks and finally can use whatever id was read
            // before a failure, or an empty string if none was.
            string currentRequestId = string.Empty;
            try
            {
                // Проверяем на пустоту
                if (string.IsNullOrEmpty(request))
                    throw new TimeRecorderException("Пустой запрос", "Входящая строка пуста");

                // начинаем инициализацию
                JObject json = JObject.Parse(request);

                // получаем RequestId  
                currentRequestId = json["requestId"]?.ToObject<string>()
                                   ?? throw new TimeRecorderException("Нет ID", "Отсутствует входящий ID");

                // Определяем команду
                var cmd = (json["command"] ??
                           throw new TimeRecorderException("Нет команды", "Не распознана или отсутствует входящая команда",
                               currentRequestId)).ToObject<EnumCloudCommand>();
                PluginContext.Log.Info(
                    $"ParseRequest ({currentRequestId}):: Command : '{cmd.GetEnumMemberValue()}'. started.");

                // The worker must accept a lock for this id before any command runs; a refusal is
                // reported as a TimeRecorderException carrying the id.
                if (!worker.Lock(currentRequestId)) throw new TimeRecorderException("ERROR", "Не удалось заблокировать устройство", currentRequestId);

                switch (cmd)
                {
                    case EnumCloudCommand.SetDate:
                        // Unlike the list commands, a missing data value is not rejected here, so
                        // setDate may be null when it is passed on.
                        var setDate = json["data"]?.ToObject<SetDateTimeCloud>();
                        worker.SetDateTime(currentRequestId, setDate);
                        break;
                    case EnumCloudCommand.AddPunches:
                        // The list commands all check twice: a missing or null data value throws
                        // one error, and an empty array such as "data": [] passes the first check
                        // but throws a separate error from the Any check below.
                        var addPunches = json["data"]?.ToObject<List<AddPunchCloudClass>>()
                                         ?? throw new TimeRecorderException("Нет данных",
                                             $"Нет данных для команды '{cmd}'", currentRequestId);
                        if (!addPunches.Any())
                            throw new TimeRecorderException("В запросе нет данных по пробивкам",
                                $"Нет данных для команды '{cmd}'", currentRequestId);
                        worker.AddPunches(addPunches, currentRequestId);
                        break;
                    case EnumCloudCommand.DeletePunches:
                        var delPunches = json["data"]?.ToObject<List<PunchCloudClass>>()
                                         ?? throw new TimeRecorderException("Нет данных",
                                             $"Нет данных для команды '{cmd}'", currentRequestId);
                        if (!delPunches.Any())
                            throw new TimeRecorderException("В запросе нет данных по пробивкам",
                                $"Нет данных для команды '{cmd}'", currentRequestId);
                        worker.DeletePunches(delPunches, currentRequestId);
                        break;
                    // The read-all and delete-all commands take only the request id and ignore any
                    // data value.
                    case EnumCloudCommand.DeleteAllPunches:
                        worker.DeleteAllPunches(currentRequestId);
                        
                        break;
                    case EnumCloudCommand.ReadAllPunches:
                        worker.ReadAllPunches(currentRequestId);
                        break;
                    case EnumCloudCommand.AddEmployees:
                        var addEmployees = json["data"]?.ToObject<List<AddCardCloudClass>>()
                                           ?? throw new TimeRecorderException("Нет данных",
                                               $"Нет данных для команды '{cmd}'", currentRequestId);
                        if (!addEmployees.Any())
                            throw new TimeRecorderException("В запросе нет данных по пользователям",
                                $"Нет данных для команды '{cmd}'", currentRequestId);
                        worker.AddEmployees(addEmployees, currentRequestId);
                        break;
                    case EnumCloudCommand.DeleteEmployees:
                        var delEmployees = json["data"]?.ToObject<List<CardCloudClass>>()
                                           ?? throw new TimeRecorderException("Нет данных",
                                               $"Нет данных для команды '{cmd}'", currentRequestId);
                        if (!delEmployees.Any())
                            throw new TimeRecorderException("В запросе нет данных по картам",
                                $"Нет данных для команды '{cmd}'", currentRequestId);
                        worker.DeleteEmployees(delEmployees, currentRequestId);
                        break;
                    case EnumCloudCommand.DeleteAllEmployees:
                        worker.DeleteAllEmployees(currentRequestId);
                        break;
                    case EnumCloudCommand.ReadAllEmployees:
                        worker.ReadAllEmployees(currentRequestId);
                        break;
                    default:
                        // A command that converts to the enum but matches no case ends here; the
                        // generic handler reports it as "Error on parsing" with the current id.
                        throw new ArgumentOutOfRangeException();
                }
                PluginContext.Log.Info($"ParseRequest ({currentRequestId}):: Command : '{cmd.GetEnumMemberValue()}'. finished.");
            }
            catch (TimeRecorderException tre)
            {
                // Reports the status object the exception carries, so validation failures reach
                // the cloud as well as the log.
                SendStatus(tre.StatusResponseCloud);
                PluginContext.Log.Error($"ParseRequest (TimeRecorderException) :: {tre.Message}", tre);
            }
            catch (Exception ex)
            {
                // Any other exception gets a status built here, using Guid.Empty as the id when
                // the request id could not be read.
                SendStatus(new StatusResponseCloud
                {
                    Message = ex.Message ?? "",
                    RequestId = string.IsNullOrEmpty(currentRequestId) ? $"{Guid.Empty}" : currentRequestId,
                    Status = "Error on parsing"
                });
                PluginContext.Log.Error($"ParseRequest (Exception) :: {ex.Message}", ex);
            }
            finally
            {
                // Runs on every exit path, success or failure, passing whatever id was read; it is
                // an empty string when parsing stopped before requestId.
                worker.Unlock(currentRequestId);
            }
        }
    }
}
