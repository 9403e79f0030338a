/*
 * Keeps the shared TerminalSettings in step with a cloud endpoint and pushes changes to customer
 * screens through a SignalR hub. Two Rx timers started in the constructor call
 * UpdateSettingsByTimer and UpdateImages periodically. Settings updates do nothing until Init has
 * loaded the stored settings, set the revision to -2 and raised the initialized flag. The timer
 * and request paths share updateLock so only one settings update runs at a time. Each fetched
 * response is read for a license, a paid-theme flag that shows or hides a license notice, a font
 * file map, resources to cache and recommendations, then saved and broadcast when its revision
 * advances or force is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Hubs.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Models.Recommendation;
using Brarovo.Front.Api.DigitalSignage.Properties;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;
using Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class SettingsService
    {
        /// <summary>
        /// Body of the images request; GetImages sends it with revision fixed at 0.
        /// </summary>
        public class GetImageSettingsRequest
        {
            public int revision { get; set; }
        }

        /// <summary>
        /// Outcome of a settings update. UpdateSettingsInternal returns Applied, Skipped,
        /// RevisionMinusOne or Error, while Busy and NotInitialized come only from
        /// UpdateSettingsByRequest, before the internal update runs.
        /// </summary>
        public enum SettingsUpdateResult
        {
            Applied = 0,
            Skipped = 1,
            RevisionMinusOne = 2,
            Error = 3,
            Busy = 4,
            NotInitialized = 5,
        }

        private const int CustomerScreenLicenseNotificationHideDelayMs = 10000;
        private readonly TerminalSettings terminalSettings;
        private readonly IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext;
        private readonly DataContextFactory dataContextFactory;
        private readonly ImagesStorage imagesStorage;
        private readonly PluginLogger log;
        private readonly IResourcesService resourcesService;
        private readonly AppSettings appSettings;
        private readonly CloudApiClient galveRioClient;
        private readonly RecommendationStorage recommendationStorage;
        /// <summary>
        /// Serializes Init so the stored settings are loaded and the revision reset happen once,
        /// even when Init is called from several threads.
        /// </summary>
        private readonly object initSync = new object();
        /// <summary>
        /// Guards customerScreenLicenseNotificationShown and the notification timer, so the show
        /// and hide transitions are decided one at a time.
        /// </summary>
        private readonly object customerScreenLicenseNotificationSync = new object();

        /// <summary>
        /// Static so the static TryLogPerformance can read it; each constructed instance overwrites
        /// it with its own AppSettings value.
        /// </summary>
        private static bool logPerformance;

        /// <summary>
        /// Written by ExtractLicense and read by HasProLicense from timer threads. It keeps its
        /// previous value when a response carries no license.
        /// </summary>
        private volatile License _license;
        /// <summary>
        /// 0 until Init completes, then 1; read and written through Volatile so timer threads see
        /// the change.
        /// </summary>
        private int initialized;
        /// <summary>
        /// Monitor object taken with TryEnter by both public update paths; a caller that finds it
        /// held skips instead of waiting.
        /// </summary>
        private volatile object updateLock = new object();
        private Timer customerScreenLicenseNotificationTimer;
        /// <summary>
        /// True once a show message was sent, so repeated updates with the same condition do not
        /// resend it; Hide sends only when it is true.
        /// </summary>
        private bool customerScreenLicenseNotificationShown;

        /// <summary>
        /// False until a settings update has parsed a license, so image loading stays off right
        /// after start-up.
        /// </summary>
        public bool HasProLicense => _license != null && _license.IsActive;

        /// <summary>
        /// Every dependency except imagesStorage is null-checked. The timers start here, before
        /// Init: UpdateSettingsByTimer returns early until Init runs, and UpdateImages skips until
        /// a license has been parsed.
        /// </summary>
        public SettingsService(TerminalSettings terminalSettings,
            IHubContext<CustomerScreenHub, ICustomerScreenHubClient> customerScreenHubContext,
            DataContextFactory dataContextFactory,
            PluginLogger log,
            IResourcesService resourcesService,
            ImagesStorage imagesStorage,
            AppSettings appSettings,
            RecommendationStorage recommendationStorage)
        {
            if (terminalSettings == null)
                throw new ArgumentNullException(nameof(terminalSettings));
            if (customerScreenHubContext == null)
                throw new ArgumentNullException(nameof(customerScreenHubContext));
            if (dataContextFactory == null)
                throw new ArgumentNullException(nameof(dataContextFactory));
            if (log == null)
                throw new ArgumentNullException(nameof(log));
            if (resourcesService == null)
                throw new ArgumentNullException(nameof(resourcesService));
            if (appSettings == null)
                throw new ArgumentNullException(nameof(appSettings));
            if (recommendationStorage == null)
                throw new ArgumentNullException(nameof(recommendationStorage));

            this.terminalSettings = terminalSettings;
            this.customerScreenHubContext = customerScreenHubContext;
            this.dataContextFactory = dataContextFactory;
            this.log = log;
            this.resourcesService = resourcesService;
            this.appSettings = appSettings;
            this.recommendationStorage = recommendationStorage;
            logPerformance = appSettings.LogPerformance;
            // Observable.Timer with a due time and a period: the first tick fires after
            // DefaultCallTimeout, then it repeats at the update frequency. The error callback only
            // logs.
            updateSettingsSubscription = Observable.Timer(appSettings.DefaultCallTimeout, appSettings.UpdateFrequencyInSeconds)
                .Subscribe(_ => UpdateSettingsByTimer(),
                    err => log.Error("There were an error during update settings: " + err.Message, err));
            // Images start 5 seconds after settings, giving the first settings update a chance to
            // parse the license that UpdateImages checks.
            updateImagesSubscription = Observable.Timer(appSettings.DefaultCallTimeout.Add(TimeSpan.FromSeconds(5)), appSettings.UpdateImagesFrequencyInSeconds)
                .Subscribe(_ => UpdateImages(),
                    err => log.Error("There were an error during update images: " + err.Message, err));
            // Created here rather than injected, and shared by the settings and images requests.
            galveRioClient = new CloudApiClient();
            this.imagesStorage = imagesStorage;
        }

        /// <summary>
        /// Handles of the two Rx timer subscriptions created in the constructor.
        /// </summary>
        private readonly IDisposable updateSettingsSubscription;
        private readonly IDisposable updateImagesSubscription;


        /// <summary>
        /// Timer entry point. It blocks its thread on the async update and logs every exception
        /// instead of letting it reach the Rx pipeline.
        /// </summary>
        public void UpdateSettingsByTimer()
        {
            if (Volatile.Read(ref initialized) == 0)
                return;

            try
            {
                // TryEnter is inside the try so the finally block releases the lock. A busy lock
                // means a previous tick or a request is still running.
                if (!Monitor.TryEnter(updateLock))
                {
                    log.Info("UpdateSettingsByTimer: last update is not completed. Skip this iteration.");
                    return;
                }

                TryLogPerformance("UpdateSettingsByTimer");
                // force is false here, so clients are notified only when the fetched revision is
                // higher than the current one.
                UpdateSettingsInternal(false).GetAwaiter().GetResult();
                TryLogPerformance("UpdateSettingsByTimer");
            }
            catch (Exception ex)
            {
                log.Error("UpdateSettingsByTimer completed with error: " + ex.Message, ex);
            }
            finally
            {
                // Exit only when this thread holds the lock. After a failed TryEnter, Monitor.Exit
                // would throw SynchronizationLockException.
                if (Monitor.IsEntered(updateLock))
                    Monitor.Exit(updateLock);
            }
        }

        /// <summary>
        /// Manual trigger. force defaults to true, so clients are notified even when the revision
        /// is unchanged, except for revision -1. Exceptions become SettingsUpdateResult.Error.
        /// </summary>
        public SettingsUpdateResult UpdateSettingsByRequest(bool force = true)
        {
            if (Volatile.Read(ref initialized) == 0)
            {
                log.Error("UpdateSettingsByRequest: service is not initialized.");
                return SettingsUpdateResult.NotInitialized;
            }

            try
            {
                if (!Monitor.TryEnter(updateLock))
                {
                    log.Info("UpdateSettingsByRequest: last update is not completed. Skip this request.");
                    return SettingsUpdateResult.Busy;
                }

                return UpdateSettingsInternal(force).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log.Error("UpdateSettingsByRequest completed with error: " + ex.Message, ex);
                return SettingsUpdateResult.Error;
            }
            finally
            {
                if (Monitor.IsEntered(updateLock))
                    Monitor.Exit(updateLock);
            }
        }

        /// <summary>
        /// Re-entry flag for UpdateImages; a run that finds it set returns at once.
        /// </summary>
        bool loadingImages = false;

        /// <summary>
        /// Fetches image metadata, stores it and caches the images, but only while a license parsed
        /// from settings is active.
        /// </summary>
        public void UpdateImages()
        {
            log.Info("UpdateImages");
            if (!HasProLicense)
            {
                log.Info("UpdateImages: Pro features license is not connected/active. Basic functionality is available. Skipping image request.");
                return;
            }

            if (loadingImages)
            {
                return;
            }

            try
            {
                loadingImages = true;
                TryLogPerformance("UpdateImages");
                UpdateImagesInternal().GetAwaiter().GetResult();
                TryLogPerformance("UpdateImages");
            }
            catch (Exception ex)
            {
                log.Error("UpdateImages completed with error: " + ex.Message, ex);
            }
            finally
            {
                // Cleared in finally so a failed run does not block every later run.
                loadingImages = false;
                log.Info("UpdateImages completed.");
            }
        }

        /// <summary>
        /// Both public callers hold updateLock around this method. Any exception from the fetch
        /// processing, the save or the hub call takes the catch path, which restores stored
        /// settings before rethrowing.
        /// </summary>
        public async Task<SettingsUpdateResult> UpdateSettingsInternal(bool force = false)
        {
            #region DEBUG

            // Debug mode reads settings from a local file instead of the cloud. It skips file
            // attachment, resource caching, recommendations and persistence, and notifies clients
            // unconditionally.
            if (DigitalSignageDebugReader.IsDebug)
            {
                var debugSettings = DigitalSignageDebugReader.ReadSettings(@"C:/test/data.txt");
                if (debugSettings == null)
                {
                    log.Error("UpdateSettings [Debug]: settings file not found or invalid. Skip update.");
                    return SettingsUpdateResult.Error;
                }

                terminalSettings.Data = debugSettings.Data;
                terminalSettings.Revision = debugSettings.Revision;
                log.Info($"UpdateSettings [Debug]: loaded from file. Revision: {debugSettings.Revision}.");
                ExtractLicense(debugSettings.Data);
                HandleCustomerScreenLicenseNotification(debugSettings.Data);
                await customerScreenHubContext.Clients.All.TerminalSettingsUpdated(terminalSettings, force);
                return SettingsUpdateResult.Applied;
            }

            #endregion

            try
            {
                // Returns null when the cloud call fails, so a network failure reports Error here
                // without taking the catch fallback below.
                var settingsFromBraratroWeb = GetTerminalSettings();

                if (settingsFromBraratroWeb == null)
                {
                    log.Error("UpdateSettings: terminal settings response is null. Skip update.");
                    return SettingsUpdateResult.Error;
                }

                // License and notification are judged on the raw data. AttachFilesToData then adds
                // the "files" map to Data, so the saved and broadcast settings include it. Caching
                // finishes before clients are told to reload.
                ExtractLicense(settingsFromBraratroWeb.Data);
                HandleCustomerScreenLicenseNotification(settingsFromBraratroWeb.Data);
                AttachFilesToData(settingsFromBraratroWeb);
                await CacheResources(settingsFromBraratroWeb);
                ExtractAndSaveRecommendations(settingsFromBraratroWeb.Data);

                // Captured before the overwrite below so the new revision can be compared against
                // it.
                var lastRevision = terminalSettings.Revision;

                // A revision of -1 leaves the stored and in-memory settings untouched, though
                // license, notification, cache and recommendations were already processed from
                // this response above.
                if (settingsFromBraratroWeb.Revision != -1)
                {
                    SaveTerminalSettings(settingsFromBraratroWeb);
                    terminalSettings.Data = settingsFromBraratroWeb.Data;
                    terminalSettings.Revision = settingsFromBraratroWeb.Revision;
                    log.Info($"UpdateSettings: settings saved. Revision: {settingsFromBraratroWeb.Revision}.");
                }
                else
                {
                    log.Info("UpdateSettings: revision = -1. Keep current settings.");
                }

                if (settingsFromBraratroWeb.Revision == -1)
                {
                    log.Info("UpdateSettings: revision = -1. Skip clients notification.");
                    return SettingsUpdateResult.RevisionMinusOne;
                }

                // After Init the revision is -2, so the first fetched revision of 0 or more
                // notifies clients. With last 5 and fetched 5, force false returns Skipped and
                // force true returns Applied.
                if (lastRevision < settingsFromBraratroWeb.Revision || force)
                {
                    log.Info($"Got new revision from braratroWeb: {settingsFromBraratroWeb.Revision}. Last revision is: {lastRevision}. Notify clients. Force: {force}");
                    await customerScreenHubContext.Clients.All.TerminalSettingsUpdated(terminalSettings, force);
                    return SettingsUpdateResult.Applied;
                }

                log.Info($"Revision from braratroWeb and last given revision is the same: {lastRevision}. Skip clients notification.");
                return SettingsUpdateResult.Skipped;
            }
            catch (Exception)
            {
                // Reloads the last saved settings, which also replaces the -2 revision set by
                // Init. If nothing was saved, the in-memory settings stay as they were.
                using (var ctx = dataContextFactory.GetDataContext())
                {
                    LoadLastTerminalSettings(ctx);
                }

                // The license and notice are re-derived from the restored data so they match what
                // clients receive.
                ExtractLicense(terminalSettings?.Data);
                HandleCustomerScreenLicenseNotification(terminalSettings?.Data);
                if (terminalSettings?.Data != null)
                {
                    await customerScreenHubContext.Clients.All.TerminalSettingsUpdated(terminalSettings, force);
                }

                // Rethrown so the public callers log the failure; UpdateSettingsByRequest turns it
                // into Error.
                throw;
            }
        }

        /// <summary>
        /// Every save uses Guid.Empty as the Id and stores Data after AttachFilesToData has added
        /// the files map.
        /// </summary>
        private void SaveTerminalSettings(GetTerminalSettingsResponse settingsFromBraratroWeb)
        {
            using (var ctx = dataContextFactory.GetDataContext())
            {
                var setting = new TerminalSetting
                {
                    Id = Guid.Empty,
                    Data = settingsFromBraratroWeb.Data,
                    Revision = settingsFromBraratroWeb.Revision,
                };
                ctx.SaveSettings(setting);
            }
        }

        /// <summary>
        /// Reads data.recommendations into RecommendationStorage. A missing or empty list leaves
        /// the stored recommendations unchanged, and failures are logged, not propagated.
        /// </summary>
        private void ExtractAndSaveRecommendations(object data)
        {
            try
            {
                var root = TryAsJObject(data);
                var recommendationsToken = root?["recommendations"];
                if (recommendationsToken == null)
                    return;

                var recommendations = recommendationsToken.ToObject<List<Recommendation>>();
                if (recommendations == null || recommendations.Count == 0)
                    return;

                recommendationStorage.SetData(recommendations);
                log.Info($"Saved {recommendations.Count} recommendation(s).");

                // Diagnostic only: product ids are resolved to names, falling back to the id text
                // when no product is found.
                if (logPerformance)
                {
                    foreach (var r in recommendations)
                    {
                        var triggerNames = string.Join(", ", (r.TriggerIds ?? Array.Empty<Guid>())
                            .Select(id => PluginContext.Operations.TryGetProductById(id)?.Name ?? id.ToString()));
                        var recommendedNames = string.Join(", ", (r.RecommendedProductIds ?? Array.Empty<Guid>())
                            .Select(id => PluginContext.Operations.TryGetProductById(id)?.Name ?? id.ToString()));
                        log.Info($"Recommendation: \"{r.Title}\" | Triggers: [{triggerNames}] | Recommended: [{recommendedNames}]");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to extract recommendations: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing or JSON-null "license" keeps the current _license. A present one replaces it,
        /// even when it deserializes to null. A parse failure is logged and keeps the previous
        /// license.
        /// </summary>
        private void ExtractLicense(object data)
        {
            try
            {
                var root = TryAsJObject(data);
                var licenseToken = root?["license"];
                if (licenseToken == null || licenseToken.Type == JTokenType.Null)
                {
                    log.Info("ExtractLicense: Pro features license info is missing. Basic functionality is available. Keep current license state.");
                    return;
                }

                var license = licenseToken.ToObject<License>();
                _license = license;
                log.Info($"License parsed: state={license?.State ?? "null"}, graceDate={license?.GraceDate ?? "null"}, expiredDate={license?.ExpiredDate ?? "null"}, " +
                         $"isExpired={license?.IsExpired}, " +
                         $"isActive={license?.IsActive}");
            }
            catch (Exception ex)
            {
                log.Error("Failed to extract license: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the notice only when the theme is marked pro and license.state is not "active";
        /// every other combination hides it. The state is read from this data, not from _license,
        /// so a missing license counts as inactive here.
        /// </summary>
        private void HandleCustomerScreenLicenseNotification(object data)
        {
            var hasPaidThemeContent = HasPaidContentOnAssignedTheme(data);
            var hasActiveLicense = HasActiveCustomerScreenLicenseState(data);

            if (hasPaidThemeContent && !hasActiveLicense)
            {
                ShowCustomerScreenLicenseNotification();
                return;
            }

            HideCustomerScreenLicenseNotification("condition_not_met");
        }

        /// <summary>
        /// Case-insensitive match, so "Active" and "ACTIVE" count. A null root or a missing license
        /// or state gives false.
        /// </summary>
        private static bool HasActiveCustomerScreenLicenseState(object data)
        {
            var root = TryAsJObject(data);
            if (root == null)
                return false;

            var licenseState = root["license"]?["state"]?.ToString();
            return string.Equals(licenseState, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when theme.pro is a JSON boolean true; a string "true", a number or a missing
        /// theme gives false.
        /// </summary>
        private bool HasPaidContentOnAssignedTheme(object data)
        {
            try
            {
                var root = TryAsJObject(data);
                var themeObject = root?["theme"] as JObject;
                if (themeObject == null)
                    return false;

                var proToken = themeObject["pro"];
                return proToken != null &&
                       proToken.Type != JTokenType.Null &&
                       proToken.Type == JTokenType.Boolean &&
                       proToken.Value<bool>();
            }
            catch (Exception ex)
            {
                log.Error("HasPaidContentOnAssignedTheme failed: " + ex.Message, ex);
            }

            return false;
        }

        /// <summary>
        /// Normalizes the settings payload to a JObject. Any other JToken, such as an array, gives
        /// null. Other objects are serialized with JObject.FromObject; values that do not serialize
        /// to an object, such as a plain string, make it throw and yield null.
        /// </summary>
        private static JObject TryAsJObject(object data)
        {
            if (data == null)
                return null;

            if (data is JObject jObject)
                return jObject;

            if (data is JToken token)
                return token as JObject;

            try
            {
                return JObject.FromObject(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends only on the transition from hidden to shown. The hub call is made after the lock
        /// is released, and its failure is logged by FireAndForgetHubCall.
        /// </summary>
        private void ShowCustomerScreenLicenseNotification()
        {
            var shouldSend = false;
            lock (customerScreenLicenseNotificationSync)
            {
                customerScreenLicenseNotificationTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                if (!customerScreenLicenseNotificationShown)
                {
                    customerScreenLicenseNotificationShown = true;
                    shouldSend = true;
                }
            }

            if (!shouldSend)
                return;

            log.Info("Customer screen license notification: show.");
            FireAndForgetHubCall(
                customerScreenHubContext.Clients.All.ShowCustomerScreenLicenseNotification(LocalizedStrings.CustomerScreenLicenseMissingNotification),
                "ShowCustomerScreenLicenseNotification");
        }

        /// <summary>
        /// The early return inside the lock releases it. A hide is sent only after a show was sent;
        /// reason is used only in the log.
        /// </summary>
        private void HideCustomerScreenLicenseNotification(string reason)
        {
            var shouldSend = false;
            lock (customerScreenLicenseNotificationSync)
            {
                customerScreenLicenseNotificationTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                if (!customerScreenLicenseNotificationShown)
                    return;

                customerScreenLicenseNotificationShown = false;
                shouldSend = true;
            }

            if (!shouldSend)
                return;

            log.Info("Customer screen license notification: hide. reason=" + reason);
            FireAndForgetHubCall(
                customerScreenHubContext.Clients.All.HideCustomerScreenLicenseNotification(),
                "HideCustomerScreenLicenseNotification");
        }

        /// <summary>
        /// The continuation runs only when the task faults and logs the innermost exception; a null
        /// task does nothing. The caller never awaits the hub call.
        /// </summary>
        private void FireAndForgetHubCall(Task task, string operationName)
        {
            task?.ContinueWith(t =>
            {
                var ex = t.Exception?.GetBaseException();
                log.Error(operationName + " failed: " + ex?.Message, ex ?? t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// A null response or a missing images map ends the run. A save failure is logged but
        /// caching still proceeds with the fetched data.
        /// </summary>
        public async Task UpdateImagesInternal()
        {
            var settingsFromBraratroWeb = GetImages();
            if (settingsFromBraratroWeb?.images == null)
                return;

            try
            {
                imagesStorage.SetData(settingsFromBraratroWeb);
                imagesStorage.Save();
            }
            catch (Exception e)
            {
                log.Error("UpdateImagesInternal: error saving file: " + e.Message);
            }

            await CacheImages(settingsFromBraratroWeb);
        }

        /// <summary>
        /// Merges Resources with the values of the normalized Files map, drops blank entries and
        /// removes case-insensitive duplicates. For example, "a.png", "A.PNG" and " " leave only
        /// "a.png".
        /// </summary>
        private async Task CacheResources(GetTerminalSettingsResponse settingsFromBraratroWeb)
        {
            var urls = new List<string>();

            if (settingsFromBraratroWeb?.Resources != null)
            {
                urls.AddRange(settingsFromBraratroWeb.Resources);
            }

            var fileUrlsMap = NormalizeFiles(settingsFromBraratroWeb?.Files);
            if (fileUrlsMap != null)
            {
                urls.AddRange(fileUrlsMap.Values);
            }

            urls = urls
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (urls.Count == 0)
                return;

            await resourcesService.CacheResources(urls.ToArray());
        }

        /// <summary>
        /// A JObject Files value is used as an id to URL map. An array or list is filtered to font
        /// URLs and paired by position with font ids found in the theme. An empty map leaves Data
        /// unchanged; otherwise Data becomes a JObject with "files" set.
        /// </summary>
        private static void AttachFilesToData(GetTerminalSettingsResponse response)
        {
            if (response?.Data == null || response.Files == null)
                return;

            var dataObject = response.Data as JObject ?? JObject.FromObject(response.Data);

            Dictionary<string, string> filesDict;
            if (response.Files is JObject)
            {
                filesDict = NormalizeFiles(response.Files);
            }
            else
            {
                var normalizedFiles = NormalizeFiles(response.Files);
                var urls = normalizedFiles?.Values.ToList() ?? new List<string>();
                filesDict = BuildFontFilesMap(dataObject, urls);
            }

            if (filesDict == null || filesDict.Count == 0)
                return;

            dataObject["files"] = JObject.FromObject(filesDict);
            response.Data = dataObject;
        }

        /// <summary>
        /// Converts the four accepted shapes into an ordinal map. Objects keep their property
        /// names; arrays and string lists map each URL to itself; dictionaries are copied. A
        /// repeated key keeps its last value, and any other type yields an empty map rather than
        /// null.
        /// </summary>
        private static Dictionary<string, string> NormalizeFiles(object files)
        {
            if (files == null)
                return null;

            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            if (files is JObject jObject)
            {
                foreach (var prop in jObject.Properties())
                {
                    // Non-string values are kept as their JSON text rather than skipped.
                    var raw = prop.Value?.Type == JTokenType.String ? (string)prop.Value : prop.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        result[prop.Name] = raw;
                    }
                }
                return result;
            }

            if (files is JArray jArray)
            {
                foreach (var token in jArray)
                {
                    var url = token != null && token.Type == JTokenType.String ? (string)token : token?.ToString();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        result[url] = url;
                    }
                }
                return result;
            }

            // Dictionary entries are copied without the blank filter used for the other shapes.
            if (files is IDictionary<string, string> dict)
            {
                foreach (var pair in dict)
                {
                    result[pair.Key] = pair.Value;
                }
                return result;
            }

            // A plain string is not an IEnumerable of strings, so it falls through to the empty
            // result.
            if (files is IEnumerable<string> urls)
            {
                foreach (var url in urls)
                {
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        result[url] = url;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs ids and font URLs by position and drops the surplus. For example, ids f1, f2, f3
        /// with a.ttf and b.woff give f1 to a.ttf and f2 to b.woff. A repeated id keeps the later
        /// URL.
        /// </summary>
        private static Dictionary<string, string> BuildFontFilesMap(JObject data, List<string> urls)
        {
            var fontUrls = urls.Where(IsFontUrl).ToList();
            if (fontUrls.Count == 0)
                return new Dictionary<string, string>();

            var ids = new List<string>();
            var themeToken = data["theme"];
            if (themeToken != null)
            {
                CollectFontIds(themeToken, ids);
            }

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var limit = Math.Min(ids.Count, fontUrls.Count);
            for (var i = 0; i < limit; i++)
            {
                result[ids[i]] = fontUrls[i];
            }

            return result;
        }

        /// <summary>
        /// Strips the query string before checking the extension, so "x.woff2?v=3" is tested as
        /// "x.woff2" and matches. A "#" fragment is not stripped.
        /// </summary>
        private static bool IsFontUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var path = url;
            var queryIndex = url.IndexOf('?');
            if (queryIndex >= 0)
            {
                path = url.Substring(0, queryIndex);
            }

            return path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".woff", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".eot", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a theme with screens, a theme with elements, or a single element, checked in
        /// that order; only the first shape found is walked.
        /// </summary>
        private static void CollectFontIds(JToken node, List<string> ids)
        {
            if (node is not JObject obj)
                return;

            if (obj["screens"] is JArray screens)
            {
                foreach (var screen in screens)
                {
                    CollectElementsFontIds(screen, ids);
                }
                return;
            }

            if (obj["elements"] is JArray elements)
            {
                foreach (var element in elements)
                {
                    CollectElementFontIds(element, ids);
                }
                return;
            }

            CollectElementFontIds(obj, ids);
        }

        /// <summary>
        /// Walks one screen's elements in order; a screen without an elements array adds nothing.
        /// </summary>
        private static void CollectElementsFontIds(JToken screen, List<string> ids)
        {
            if (screen is JObject obj && obj["elements"] is JArray elements)
            {
                foreach (var element in elements)
                {
                    CollectElementFontIds(element, ids);
                }
            }
        }

        /// <summary>
        /// Depth-first, with control screens, then control elements, then children, then the
        /// element's own fonts. This order fixes which font URL each id receives in
        /// BuildFontFilesMap.
        /// </summary>
        private static void CollectElementFontIds(JToken element, List<string> ids)
        {
            if (element is not JObject obj)
                return;

            if (obj["control"] is JObject control)
            {
                if (control["screens"] is JArray controlScreens)
                {
                    foreach (var screen in controlScreens)
                    {
                        CollectElementsFontIds(screen, ids);
                    }
                }
                if (control["elements"] is JArray controlElements)
                {
                    foreach (var nested in controlElements)
                    {
                        CollectElementFontIds(nested, ids);
                    }
                }
            }

            if (obj["children"] is JArray children)
            {
                foreach (var child in children)
                {
                    CollectElementFontIds(child, ids);
                }
            }

            if (obj["fonts"] is JArray fonts)
            {
                foreach (var font in fonts)
                {
                    var value = font != null && font.Type == JTokenType.String ? (string)font : font?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        ids.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// The keys of the images map are passed as URLs to cache under "/images"; an empty or
        /// missing map skips the call.
        /// </summary>
        private async Task CacheImages(ImageDto settingsFromBraratroWeb)
        {
            var urls = settingsFromBraratroWeb?.images?.Keys.ToArray();
            if (urls is { Length: > 0 })
            {
                await resourcesService.CacheResources(urls, "/images");
            }
        }

        /// <summary>
        /// Configured TerminalId and TerminalName take precedence over the host terminal. A failed
        /// call is logged and returns null rather than throwing.
        /// </summary>
        private GetTerminalSettingsResponse GetTerminalSettings()
        {
            TryLogPerformance("GetTerminalSettings");
            log.Info("UpdateSettings: request terminal settings.");
            var hostTerminal = PluginContext.Operations.GetHostTerminal();
            var id = appSettings.TerminalId ?? hostTerminal.Id;
            var name = appSettings.TerminalName ?? hostTerminal.Name;
            var request = new GetTerminalSettingsRequest(id, name, GetVersion());
            GetTerminalSettingsResponse response = null;
            try
            {
                response = galveRioClient.Call<GetTerminalSettingsRequest, GetTerminalSettingsResponse>("DigitalSignage/GetTerminalSettings", request);
            }
            catch (Exception e)
            {
                log.Error("UpdateSettings: request failed: " + e.Message, e);
                return null;
            }
            log.Info("UpdateSettings: got terminal settings.");
            return response;
        }

        private ImageDto GetImages()
        {
            TryLogPerformance("GetImages");

            ImageDto response = null;
            try
            {
                var request = new GetImageSettingsRequest()
                {
                    revision = 0
                };
                // The images endpoint gets a three-minute timeout through CallSettings. A failure
                // is logged and leaves the response null.
                response = galveRioClient.CallWeb<GetImageSettingsRequest, ImageDto>(
                    "/api/internal/digital-signage/menu/plugin-images", request, 
                    new CallSettings( default, TimeSpan.FromMinutes(3) ));
            }
            catch (Exception e)
            {
                log.Error("UpdateImages: request failed: " + e.Message, e);
            }

            return response;
        }

        /// <summary>
        /// Idempotent under initSync. It loads stored settings, or the debug file, then forces the
        /// revision to -2. An exception is logged at Info level and rethrown, leaving initialized
        /// at 0 so a later call can retry.
        /// </summary>
        public void Init()
        {
            try
            {
                log.Info("SettingsService init started.");
                if (DigitalSignageDebugReader.IsDebug)
                {
                    log.Info("!!! DEBUG MODE IS ENABLED !!! CloudApi calls will be skipped, settings loaded from local file.");
                }

                lock (initSync)
                {
                    if (Volatile.Read(ref initialized) == 1)
                    {
                        log.Info("SettingsService is already initialized. Skip.");
                        return;
                    }

                    using (var ctx = dataContextFactory.GetDataContext())
                    {
                        if (DigitalSignageDebugReader.IsDebug)
                        {
                            var debugSettings = DigitalSignageDebugReader.ReadSettings(@"C:/test/data.txt");
                            if (debugSettings != null)
                            {
                                terminalSettings.Data = debugSettings.Data;
                                terminalSettings.Revision = debugSettings.Revision;
                                log.Info($"Init [Debug]: settings preloaded from file. Revision: {debugSettings.Revision}.");
                            }
                            else
                            {
                                log.Error("Init [Debug]: settings file not found or invalid. Fallback to stored settings.");
                                LoadLastTerminalSettings(ctx);
                            }
                        }
                        else
                        {
                            LoadLastTerminalSettings(ctx);
                        }

                        // -2 sits below -1 and any real revision, so the first successful fetch
                        // compares higher and is broadcast even though its data matches what was
                        // loaded.
                        terminalSettings.Revision = -2;
                    }

                    // Set last, so the timer and request paths only run once the settings are
                    // loaded and the revision reset.
                    Volatile.Write(ref initialized, 1);
                }
                log.Info("SettingsService init completed.");
                TryLogPerformance("Init");
            }
            catch (Exception e)
            {
                log.Info("SettingsService init error: " + e.Message + ".");
                throw;
            }
        }

        /// <summary>
        /// Restores terminalSettings from storage, or the debug file, including the stored
        /// revision, which replaces the -2 from Init. Errors are logged and swallowed.
        /// </summary>
        public void ReloadSettingsForSubscribe()
        {
            try
            {
                using (var ctx = dataContextFactory.GetDataContext())
                {
                    if (DigitalSignageDebugReader.IsDebug)
                    {
                        var debugSettings = DigitalSignageDebugReader.ReadSettings(@"C:/test/data.txt");
                        if (debugSettings != null)
                        {
                            terminalSettings.Data = debugSettings.Data;
                            terminalSettings.Revision = debugSettings.Revision;
                            log.Info($"Subscribe [Debug]: loaded settings from C:/test/data.txt. Revision: {debugSettings.Revision}.");
                            return;
                        }
                    }

                    LoadLastTerminalSettings(ctx);
                    log.Info($"Subscribe: loaded cached settings from {"data.json"}. Revision: {terminalSettings.Revision}.");
                }
            }
            catch (Exception e)
            {
                log.Error("ReloadSettingsForSubscribe failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// When nothing has been saved, terminalSettings is left exactly as it was.
        /// </summary>
        private void LoadLastTerminalSettings(IDataContext ctx)
        {
            log.Info("LoadLastTerminalSettings.");
            var setting = ctx.GetSettings();
            if (setting == null)
            {
                log.Info("There are no saved settings for terminal.");
                return;
            }

            terminalSettings.Data = setting.Data;
            terminalSettings.Revision = setting.Revision;
            log.Info("LoadLastTerminalSettings completed.");
        }

        /// <summary>
        /// FileVersion of the executing assembly file, sent with each settings request; it can be
        /// null when the file has no version resource.
        /// </summary>
        public static string GetVersion()
        {
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var version = versionInfo.FileVersion;
            return version;
        }

        /// <summary>
        /// Runs only when LogPerformance is enabled and a process named "customerScreen" exists. It
        /// logs CPU, that process's working set and system memory; failures are logged as warnings.
        /// </summary>
        public static void TryLogPerformance(string method = null)
        {
            if (!logPerformance)
                return;
            try
            {
                var get = System.Diagnostics.Process.GetProcessesByName("customerScreen");

                if (get.Length == 0)
                    return;

                var customerScreenProcess = get[0];
                if (customerScreenProcess == null)
                    return;

                var mem = MemoryStatus.CreateInstance();
                var totalMemory = mem.TotalPhys;
                // Total memory is in bytes and divided by 1024 twice, so 8589934592 is logged as
                // 8192Mb; free memory comes from the counter already in megabytes.
                var ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

                // The first NextValue of a new processor-time counter is usually 0, because the
                // counter needs two samples to compute a rate.
                PluginContext.Log.Info($"{method} LogPerf:cpu NextValue: {cpuCounter.NextValue()}");
                PluginContext.Log.Info($"{method} LogPerf:CPU {cpuCounter} / customerScreenProcess:{customerScreenProcess.WorkingSet64} / totalRAM:{totalMemory / 1024 / 1024}Mb / freeRAM:{ramCounter.NextValue()}Mb");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"{method} Error: {ex}");
            }
        }
    }
}
