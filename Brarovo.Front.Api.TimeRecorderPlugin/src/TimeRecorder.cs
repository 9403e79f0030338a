/*
 * Ties the plugin's lifetime to the cloud connection. The constructor sets process-wide HTTPS
 * settings and subscribes to connection status changes. Each change then either builds a fresh
 * cloud context with a registered service or disposes the current one. Every context is also held
 * in a CompositeDisposable, so disposing the plugin releases any context still live. Startup
 * failures are shown on the terminal, logged and end in a plugin shutdown, so the start
 * notification appears only when setup succeeded.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Xml.Serialization;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TimeRecorderPlugin.Cloud;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;

namespace Brarovo.Front.Api.TimeRecorderPlugin {
    [PluginLicenseModuleId(21053809)]
    public sealed class TimeRecorder : IFrontPlugin, IDisposable {
        /// <summary>
        /// Конструктор главного класса плагина.
        /// </summary>
        public TimeRecorder() {
            try {
                // ServicePointManager settings apply to the whole process, so HttpClient
                // connections opened afterwards, including the Uploader's, use TLS 1.2.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Created before the subscription, so the handler always has a collection to add
                // contexts to. If an earlier line throws, it stays null, which is why Dispose uses
                // a null check.
                subscriptions = new CompositeDisposable();
                CloudApiConnectionStatus.ConnectedEvent += CloudApiConnectionStatusOnConnectedEvent;
                PluginContext.Log.Info("Plugin started.");
            }
            catch (LicenseRestrictionException e) {
                PluginContext.Operations.AddErrorMessage(@"Лицензионное ограничение braratro.", PluginName);
                PluginContext.Log.Error($"TimeRecorder (LicenseRestrictionException) :: {e.Message}", e);
                PluginContext.Shutdown(e.Message);
                return;
            }
            catch (ConnectionNotInitializedException u) {
                PluginContext.Operations.AddErrorMessage($@"Ошибка инициализации клиента braratroCloud. {u.Message}", PluginName);
                PluginContext.Log.Error($"TimeRecorder (ConnectionNotInitializedException) :: {u.Message}", u);
                PluginContext.Shutdown(u.Message);
                return;
            }
            catch (HttpUnsuccessfulStatusCodeException v) {
                PluginContext.Operations.AddErrorMessage($@"Ошибка установки соединения связи с braratroCloud. {v.Message}", PluginName);
                PluginContext.Log.Error($"TimeRecorder (HttpUnsuccessfulStatusCodeException) :: {v.Message}", v);
                PluginContext.Shutdown(v.Message);
                return;
            }
            catch (CloudApiClientException w) {
                PluginContext.Operations.AddErrorMessage($@"Ошибка работы клиента braratroCloud. {w.Message}", PluginName);
                PluginContext.Log.Error($"TimeRecorder (CloudApiClientException) :: {w.Message}", w);
                PluginContext.Shutdown(w.Message);
                return;
            }
            catch (Exception x) {
                PluginContext.Operations.AddErrorMessage($@"{x.Message}.", PluginName);
                PluginContext.Log.Error($"TimeRecorder (Exception) :: {x.Message}", x);
                PluginContext.Shutdown(x.Message);
                return;
            }
            PluginContext.Operations.AddNotificationMessage($@"Плагин {PluginName} запущен.", PluginName, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Runs on every status change: true builds and registers a new context, and false tears
        /// down the one held in _context. Two connects in a row replace _context, and the earlier
        /// context is removed from subscriptions and disposed first.
        /// </summary>
        private void CloudApiConnectionStatusOnConnectedEvent(bool connected) {
            if (connected) {
                // Создаем подключение к braratro.Transport.
                PluginContext.Log.Info("Restart connection with galveRio...");
                if (_context != null) {
                    // Remove also disposes the context if it is still held.
                    subscriptions.Remove(_context);
                }
                _context = new CloudContext();
                _context.Register(new CloudService(false));
                subscriptions.Add(_context);
                PluginContext.Log.Info("Restarted.");
            }
            else {
                PluginContext.Log.Info("Connection to galveRio lost ...");

                // Закрываем подключение к braratro.Transport.
                if (_context != null) {
                    // Disposal errors are swallowed so the disconnect path always reaches its
                    // final log line.
                    try {
                        PluginContext.Log.Info("Disposing context...");
                        _context.Dispose();
                        subscriptions.Remove(_context);
                        PluginContext.Log.Info("Context disposed.");
                    }
                    catch {
                    }
                }
                PluginContext.Log.Info("Lost connection completed.");
            }
        }

        /// <summary>
        /// Освобождение неуправляемых ресурсов
        /// </summary>
        public void Dispose() {
            // Disposing the composite disposes every context it still holds, so a context left
            // open at shutdown is released here.
            CloudApiConnectionStatus.ConnectedEvent -= CloudApiConnectionStatusOnConnectedEvent;
            subscriptions?.Dispose();
        }

        #region Свойства

        /// <summary>
        /// Имя плагина.
        /// </summary>
        public static string PluginName = @"TimeRecorder";

        #endregion

        #region Поля

        private CloudContext _context;
        private CompositeDisposable subscriptions;

        #endregion
    }
}
