/*
 * Drives a time-recording device through one Uploader built from the configured device IP address.
 * Each public method turns a cloud-side command into one or more device requests and sends them
 * with SendDirectRequest. It then passes the device error and the error response, with the request
 * id, to PluginHelpers.GetErrorResult. Finished work is reported to SendStatusEvent subscribers
 * through Completed as an OK status carrying the command name, request id and any result data.
 * Batch methods handle items one at a time, so a failing item is logged while the rest still go
 * out, and read methods page through the device's data until it stops reporting more.
 */
using Brarovo.Front.Api.TimeRecorderPlugin.Cloud;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.TimeRecorderPlugin
{
    public class Worker : IDisposable
    {
        /// <summary>
        /// Raised by Completed after a command or batch item gets through its error check without
        /// an exception; failures go only to the log and raise nothing here.
        /// </summary>
        public event SendStatusDelegate SendStatusEvent;

        private object locker = new object();
        /// <summary>
        /// Internal, so instances are created only inside this assembly; the uploader built here is
        /// the one every command method uses for the object's lifetime.
        /// </summary>
        internal Worker()
        {
            PluginContext.Log.Info("TimeRecorderPlugin.Worker :: started.");
            uploader = new Uploader(Properties.Settings.Default.DeviceIpAddress);
        }

        /// <summary>
        /// Reads the uploader's connection state directly; no request is sent to the device.
        /// </summary>
        public bool IsConnected { get { return uploader.IsConnected; } }

        /// <summary>
        /// Returns false instead of throwing when the error check inside the try fails. The request
        /// itself is sent before the try, so an exception from SendDirectRequest still reaches the
        /// caller. No status event is raised by this method.
        /// </summary>
        public bool Lock(string requestId)
        {
            PluginContext.Log.Info("Worker.Lock :: started.");

            var result = false;
            var (td10Response, errorResponse) = uploader.SendDirectRequest<Td10Request, Td10Response>(new Td10Request(EnumTd10Command.Lock));

            try
            {
                // Reaching the next line means this check did not throw, and that alone is taken
                // as success.
                PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);

                result = true;
                PluginContext.Log.Info("Worker.Lock :: finished.");
            }
            catch
            {
                PluginContext.Log.Error("Worker.Lock :: failed.");
            }

            return result;
        }

        /// <summary>
        /// Mirrors Lock with the Unlock command: the same bool result, the same unguarded send and
        /// the same guarded error check.
        /// </summary>
        public bool Unlock(string requestId)
        {
            PluginContext.Log.Info("Worker.Unlock :: started.");

            var result = false;
            var (td10Response, errorResponse) = uploader.SendDirectRequest<Td10Request, Td10Response>(new Td10Request(EnumTd10Command.Unlock));

            try
            {
                PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);

                result = true;
                PluginContext.Log.Info("Worker.Unlock :: finished.");
            }
            catch
            {
                PluginContext.Log.Error("Worker.Unlock :: failed.");
            }

            return result;
        }

        /// <summary>
        /// Unlike Lock, this method has no catch. An exception from the send or the error check
        /// leaves it before Completed, so no OK status goes out for that request.
        /// </summary>
        public void SetDateTime(string requestId, SetDateTimeCloud dt)
        {
            PluginContext.Log.Info($"Worker.SetDateTime ({requestId}) :: started.");

            // When dt is null, the request built by the parameterless constructor is sent as it
            // is.
            Td10SetDateRequest tdSetDateRequest = new Td10SetDateRequest();
            if (dt != null)
            {
                // Each date and time part goes through PluginHelpers.ToInt32 and is packed as a
                // tuple in the order year, month, day, hour, minute, second.
                tdSetDateRequest = new Td10SetDateRequest((PluginHelpers.ToInt32(dt.Date.Year), PluginHelpers.ToInt32(dt.Date.Month),
                                    PluginHelpers.ToInt32(dt.Date.Day), PluginHelpers.ToInt32(dt.Time.Hour),
                                    PluginHelpers.ToInt32(dt.Time.Minute), PluginHelpers.ToInt32(dt.Time.Second)));
            }

            var (td10Response, errorResponse) = uploader.SendDirectRequest<Td10SetDateRequest, Td10Response>(tdSetDateRequest);

            PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);

            Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.SetDate), requestId);

            PluginContext.Log.Info($"Worker.SetDateTime ({requestId}) :: finished.");
        }

        public void ReadAllPunches(string requestId)
        {
            PluginContext.Log.Info($"Worker.ReadAllPunches ({requestId}) :: started.");

            // Stays null until a page holds stamps; Completed turns null into an empty array, so a
            // device with no punches is reported with empty Data.
            List<StampIndex> stampIndexes = null;
            var command = EnumTd10Command.GetActualPunches;
            Td10ActualPunchesResponse td10Response;
            ErrorResponse errorResponse;
            // The loop repeats while the last reply reports DataAvailable; a null reply compares
            // unequal, so it ends the loop.
            do
            {
                (td10Response, errorResponse) = uploader.SendDirectRequest<Td10Request, Td10ActualPunchesResponse>(new Td10Request(command));
                // Each page is checked before its stamps are kept, so if this check throws, the
                // read stops and no partial list is reported.
                PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);

                if (td10Response?.Stamps?.StampIndex?.Any() == true)
                {
                    if (stampIndexes == null)
                        stampIndexes = new List<StampIndex>();

                    stampIndexes.AddRange(td10Response.Stamps.StampIndex);
                }

                // Only the first pass asks for the start of the list, and every later pass asks
                // for the next page. For example, three pages where the first two report
                // DataAvailable take GetActualPunches followed by two GetNextActualPunches
                // requests.
                command = EnumTd10Command.GetNextActualPunches;
            } while (td10Response?.More == EnumMoreState.DataAvailable);

            PluginHelpers.Debug(PluginContext.Log, stampIndexes);
            Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.ReadAllPunches), requestId, stampIndexes);

            PluginContext.Log.Info($"Worker.ReadAllPunches ({requestId}) :: finished.");
        }

        /// <summary>
        /// Uses the same paging scheme as ReadAllPunches, starting with ReadAllEmployee and
        /// continuing with ReadNextEmployee, and collects EmployeeIndex entries instead of stamps.
        /// </summary>
        public void ReadAllEmployees(string requestId)
        {
            PluginContext.Log.Info($"Worker.ReadAllEmployees ({requestId}) :: started.");

            List<EmployeeIndex> employeeIndexes = null;
            var command = EnumTd10Command.ReadAllEmployee;
            Td10ReadEmployeeResponse td10Response;
            ErrorResponse errorResponse;
            do
            {
                (td10Response, errorResponse) = uploader.SendDirectRequest<Td10Request, Td10ReadEmployeeResponse>(new Td10Request(command));
                PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);

                if (td10Response?.Employee?.EmployeeIndex?.Any() == true)
                {
                    if (employeeIndexes == null)
                        employeeIndexes = new List<EmployeeIndex>();

                    employeeIndexes.AddRange(td10Response.Employee.EmployeeIndex);
                }

                command = EnumTd10Command.ReadNextEmployee;
            } while (td10Response?.More == EnumMoreState.DataAvailable);

            PluginHelpers.Debug(PluginContext.Log, employeeIndexes);
            Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.ReadAllEmployees), requestId, employeeIndexes);

            PluginContext.Log.Info($"Worker.ReadAllEmployees ({requestId}) :: finished.");
        }


        /// <summary>
        /// Validates and sends each punch inside its own try, so a bad punch is logged and the loop
        /// moves on. Completed is raised per punch with that punch's SubRequestId rather than once
        /// for the whole batch.
        /// </summary>
        public void AddPunches(List<AddPunchCloudClass> punches, string requestId)
        {
            PluginContext.Log.Info($"Worker.AddPunches ({requestId}):: started.");

            foreach (var punch in punches)
            {
                try
                {
                    // Each check below overwrites errorResponse, so when several fail the last one
                    // wins. For example, a StampIn punch with no In time and CardNo 0 ends up with
                    // the card-range message.
                    ErrorResponse errorResponse = null;

                    // StampIn requires an In time.
                    if (punch.State == EnumStampIndexState.StampIn && punch.In == null)
                    {

                        errorResponse = new ErrorResponse()
                        {
                            ErrorCode = 10000,
                            ErrorMessage = $"Для состояния 'state' : {punch.State} значение 'in' не может быть пустым"
                        };
                    }


                    // HighlightingOnly and Change require an Out time.
                    if (punch.State == EnumStampIndexState.HighlightingOnly || punch.State == EnumStampIndexState.Change)
                    {
                        if (punch.Out == null)
                        {
                            errorResponse = new ErrorResponse()
                            {
                                ErrorCode = 10000,
                                ErrorMessage = $"Для состояния 'state' : {punch.State} значение 'out' не может быть пустым"
                            };
                        }
                    }

                    // StampInOut and StampOut require both times; the empty branch is the passing
                    // case.
                    if (punch.State == EnumStampIndexState.StampInOut || punch.State == EnumStampIndexState.StampOut)
                    {
                        if (punch.Out != null && punch.In != null)
                        { }
                        else
                        {
                            errorResponse = new ErrorResponse()
                            {
                                ErrorCode = 10000,
                                ErrorMessage = $"Для состояния 'state' : {punch.State} значения 'in' и 'out' не могут быть пустыми"
                            };
                        }
                    }

                    // Card numbers must lie in 1..999 whatever the state: 1 and 999 pass, while 0
                    // and 1000 fail.
                    if (punch.CardNo < 1 || punch.CardNo > 999)
                    {
                        errorResponse = new ErrorResponse()
                        {
                            ErrorCode = 10000,
                            ErrorMessage = $"Карты д.б. в диапазоне от 1-999"
                        };
                    }

                    // A validation error is passed on with the InvalidRequestData code. If
                    // GetErrorResult throws, the catch logs this punch and no device request is
                    // built for it.
                    if (errorResponse != null)
                    {
                        PluginHelpers.GetErrorResult((int)EnumErrorCodes.InvalidRequestData, errorResponse, requestId);
                    }

                    var tdAddPunchRequest = new Td10AddPunchRequest(punch.CardNo, punch.State, punch.In, punch.Out, punch.UniqueId);
                  
                    var (td10Response, td10ErrorResponse) = uploader.SendDirectRequest<Td10AddPunchRequest, Td10Response>(tdAddPunchRequest);
                    PluginHelpers.GetErrorResult(td10Response?.Error, td10ErrorResponse, requestId);

                    // The label in this log line depends only on UniqueId, and a null UniqueId is
                    // treated the same as 0.
                    PluginContext.Log.Info($"Worker.AddPunches ({requestId}) :: ({punch.SubRequestId}) " +
                                           $"{((punch.UniqueId ?? 0) == 0 ? "Updated" : "Added")} punch for card '{punch.CardNo}'. State : {punch.State}" +
                                           $"{(punch.In != null ? $" DateIn :{punch.In}" : "")}" +
                                           $"{(punch.Out != null ? $" DateOut :{punch.Out}" : "")} completed");

                    Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.AddPunches), requestId, punch.SubRequestId);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Worker.AddPunches ({requestId}) :: ({punch.SubRequestId}) " +
                                            $"{((punch.UniqueId ?? 0) == 0 ? "Updated" : "Added")} punch for card '{punch.CardNo}'. State : {punch.State}" +
                                            $"{(punch.In != null ? $" DateIn :{punch.In}" : "")}" +
                                            $"{(punch.Out != null ? $" DateOut :{punch.Out}" : "")} failed. " +
                                            $"{ex.Message}");
                }
            }

            PluginContext.Log.Info($"Worker.AddPunches ({requestId}) :: finished.");
        }

        /// <summary>
        /// Follows the AddPunches pattern for each employee: range check, device request, then a
        /// per-item Completed. A failure is logged and the next employee is still tried.
        /// </summary>
        public void AddEmployees(List<AddCardCloudClass> users, string requestId)
        {
            PluginContext.Log.Info($"Worker.AddEmployees ({requestId}):: started.");

            foreach (var user in users)
            {
                try
                {
                    ErrorResponse errorResponse = null;

                    PluginContext.Log.Info("1");

                    // A missing CardId counts as 0, so it fails the 1..999 range check.
                    if ((user.CardId ?? 0) < 1 || (user.CardId ?? 0) > 999)
                    {
                        errorResponse = new ErrorResponse()
                        {
                            ErrorCode = 10000,
                            ErrorMessage = $"Карты д.б. в диапазоне от 1-999"
                        };
                    }
                    PluginContext.Log.Info("2");
                    if (errorResponse != null)
                    {
                        PluginHelpers.GetErrorResult((int)EnumErrorCodes.InvalidRequestData, errorResponse, requestId);
                    }
                    PluginContext.Log.Info("3");
                    // Null CardId and GroupId are sent as 0, and the other fields are passed
                    // through unchanged.
                    var (td10Response, td10ErrorResponse) = uploader.SendDirectRequest<Td10SetEmployeeRequest, Td10Response>(
                        new Td10SetEmployeeRequest(user.Name, user.CardId ?? 0,
                            user.GroupId ?? 0, user.UserType, user.State, user.Header, user.Text1, user.Text2, user.Text3));
                    PluginHelpers.GetErrorResult(td10Response?.Error, td10ErrorResponse, requestId);

                    PluginContext.Log.Info($"Worker.AddEmployees ({requestId}) :: ({user.SubRequestId}) Card '{user.CardId}' ({user.Name}) Type: {user.UserType} State: {user.State} completed");
                    Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.AddEmployees), requestId, user.SubRequestId);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Worker.AddEmployees ({requestId}) :: ({user.SubRequestId}) Card '{user.CardId}' ({user.Name}) Type: {user.UserType} State: {user.State} failed. \"{ex.Message}\"");
                }
            }

            PluginContext.Log.Info($"Worker.AddEmployees ({requestId}):: finished.");
        }

        /// <summary>
        /// Deletes punches one at a time by their device UniqueId, and each success raises its own
        /// Completed with the item's SubRequestId.
        /// </summary>
        public void DeletePunches(List<PunchCloudClass> punches, string requestId)
        {
            PluginContext.Log.Info($"Worker.DeletePunches ({requestId}) :: started.");

            foreach (var punch in punches)
            {
                try
                {
                    // A missing or zero id throws here and is caught below, so that punch is
                    // logged and skipped without any device request.
                    if (punch.UniqueId == null || punch.UniqueId == 0)
                        throw new TimeRecorderException("Значение UniqueId д.б. не заполнено или 0 ");

                    var (td10Response, errorResponse) =
                        uploader.SendDirectRequest<Td10DeletePunchRequest, Td10Response>(
                            new Td10DeletePunchRequest((ulong)(punch.UniqueId.Value)));

                    PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);
                    Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.DeletePunches), requestId, punch.SubRequestId);

                    PluginContext.Log.Info($"Worker.DeletePunches ({requestId}) :: ({punch.SubRequestId}) punch: {punch.UniqueId} deleted.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Worker.DeletePunches ({requestId}) :: ({punch.SubRequestId}) punch: {punch.UniqueId} not deleted. {ex.Message}");
                }
            }

            PluginContext.Log.Info($"Worker.DeletePunches ({requestId}) :: finished.");
        }

        /// <summary>
        /// Deletes employees by card number with one try per item, in the same way as
        /// DeletePunches.
        /// </summary>
        public void DeleteEmployees(List<CardCloudClass> cardIds, string requestId)
        {
            PluginContext.Log.Info($"Worker.DeleteEmployees ({requestId}) :: started.");

            foreach (var cardId in cardIds)
            {
                try
                {
                    // The null test has to come first. Lifted comparisons with a null CardId are
                    // false, so the range check alone would let null through and CardId.Value
                    // below would throw.
                    if (cardId.CardId == null || cardId.CardId == 0)
                        throw new TimeRecorderException("Значение cardId д.б. не заполнено или 0 ");

                    // Zero is already rejected above, so this check catches negative values and
                    // values above 999.
                    if (cardId.CardId < 1 || cardId.CardId > 999)
                        throw new TimeRecorderException("Значение cardId д.б. в диапазоне от 1-999 ");

                    var (td10Response, errorResponse) =
                        uploader.SendDirectRequest<Td10DeleteEmployeeRequest, Td10Response>(
                            new Td10DeleteEmployeeRequest(cardId.CardId.Value));

                    PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);
                    Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.DeleteEmployees), requestId, cardId.SubRequestId);

                    PluginContext.Log.Info($"Worker.DeleteEmployees ({requestId}) :: ({cardId.SubRequestId}) punch: {cardId.CardId} deleted.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Worker.DeleteEmployees ({requestId}) :: ({cardId.SubRequestId}) punch: {cardId.CardId} not deleted. {ex.Message}");
                }
            }

            PluginContext.Log.Info($"Worker.DeleteEmployees ({requestId}) :: finished.");
        }

        /// <summary>
        /// Sends a single request with no per-item handling; an exception from the error check
        /// leaves the method before Completed.
        /// </summary>
        public void DeleteAllPunches(string requestId)
        {
            PluginContext.Log.Info($"Worker.DeleteAllPunches ({requestId}) :: started.");

            var (td10Response, errorResponse) =
                uploader.SendDirectRequest<Td10Request, Td10Response>(
                    new Td10Request(EnumTd10Command.DeleteAllPunches));

            PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);
            Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.DeleteAllPunches), requestId);

            PluginContext.Log.Info($"Worker.DeleteAllPunches ({requestId}) :: finished.");
        }

        /// <summary>
        /// Has the same shape as DeleteAllPunches, using the DeleteAllEmployee command.
        /// </summary>
        public void DeleteAllEmployees(string requestId)
        {
            PluginContext.Log.Info($"Worker.DeleteAllEmployees :: started.");

            var (td10Response, errorResponse) =
                uploader.SendDirectRequest<Td10Request, Td10Response>(
                    new Td10Request(EnumTd10Command.DeleteAllEmployee));

            PluginHelpers.GetErrorResult(td10Response?.Error, errorResponse, requestId);
            Completed(PluginHelpers.GetEnumMemberValue(EnumCloudCommand.DeleteAllEmployees), requestId);

            PluginContext.Log.Info($"Worker.DeleteAllEmployees :: finished.");
        }

        /// <summary>
        /// Wraps the command name, request id and data in an OK StatusResponseCloud and hands it to
        /// SendStatusEvent subscribers; when nobody is subscribed, nothing happens.
        /// </summary>
        private void Completed(string command, string requestId, object data = null)
        {
            // Null data becomes an empty array, so subscribers get a non-null Data. SetDateTime
            // and the delete-all methods, for example, report an empty array.
            data = data ?? new object[] { };

            SendStatusEvent?.Invoke(new StatusResponseCloud()
            {
                Status = "OK",
                Message = command,
                RequestId = requestId,
                Data = data
            });
        }

        #region IDisposable
        /// <summary>
        /// Shared by all command methods and assigned once in the constructor.
        /// </summary>
        private readonly Uploader uploader;
        private bool AlreadyLocked;

        /// <summary>
        /// Only writes a closing log entry.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info("TimeRecorderTd10Plugin.Worker :: finished.");
        }
        #endregion
    }
}
