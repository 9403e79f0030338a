/*
 * Wraps HTTP calls to three configured endpoints: a coupon lookup by QR code, an offer redemption
 * and a transaction upload. GetQrInfo goes through Get, while Redeem and SendTransaction go
 * through Send, which serializes the request object to JSON first. Both helpers log the URL and
 * the response, and report failures through an out error string instead of throwing. An HTTP error
 * that carries a body yields that body's ErrorMessage, or the raw body. GetQrInfo returns null on
 * error; the two internal callers turn a non-empty error into an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public static class Selnovia
    {
        public static QrResponse GetQrInfo(string qr, bool manual, out string error)
        {
            manual = true;
            // The base URL, store id and QR code are concatenated without URL-encoding, and the
            // code is upper-cased first, so "ab12" is sent as "AB12".
            var response = Get(Properties.Settings.Default.coupons_url + "coupons?storeId=" +
                Properties.Settings.Default.store_id + "&countryCode=ru&genericCouponCode=" + qr.ToUpper() +
                "&isManual=" + manual.ToString().ToLower(), out error);
            // Get also returns the error body in this case, so it is discarded here and only the
            // error string reaches the caller.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            var qrResponse = JsonConvert.DeserializeObject<QrResponse>(response);
            // The promotion arrives as Base64 text holding UTF-8 XML, and it is decoded into
            // Promotion only when present. Failures in Base64 or XML parsing are not caught in
            // this method and reach the caller.
            if (!string.IsNullOrEmpty(qrResponse.OfferInfo?.PromotionXmlBase64))
            {
                var base64 = qrResponse.OfferInfo.PromotionXmlBase64;
                XmlSerializer serializer = new XmlSerializer(typeof(Promotion));
                qrResponse.Promotion = serializer.Deserialize(new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(base64)))) as Promotion;
                PluginContext.Log.Info("Find promotion: " + JsonConvert.SerializeObject(qrResponse.Promotion));
            }
            return qrResponse;
        }

        /// <summary>
        /// The server response is not read; success is signalled only by the absence of an
        /// exception.
        /// </summary>
        internal static void Redeem(object request, string customer, string offer)
        {
            // The path is built as "offers/{customer}/{offer}/redeem" on the redeem base URL.
            var response = Send(request, "POST", Properties.Settings.Default.redeem_url + "offers/" +
                customer + "/" + offer + "/redeem", out var error);
            if (!string.IsNullOrEmpty(error))
            {
                throw new InvalidOperationException(error);
            }
        }

        internal static void SendTransaction(TransactionRequest request)
        {
            // Posts to the "transactions/" path of the transactions base URL and throws on any
            // reported error, as Redeem does.
            var response = Send(request, "POST", Properties.Settings.Default.transactions_url + "transactions/", out var error);
            if (!string.IsNullOrEmpty(error))
            {
                throw new InvalidOperationException(error);
            }
        }

        /// <summary>
        /// Issues a GET and returns the body. On failure, error is set and the return value is the
        /// server's error body, or null when no response exists.
        /// </summary>
        private static string Get(string url, out string error)
        {
            try
            {
                WebClient webClient = new WebClient();
                // Every path in this method assigns error before returning, as an out parameter
                // requires.
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                string response = webClient.DownloadString(url);
                PluginContext.Log.Info(response);
                error = null;
                return response;
            }
            catch (WebException ex)
            {
                // A WebException can carry an HTTP response (such as a 4xx or 5xx status) with a
                // readable body, or none for network-level failures.
                var r = ex.Response?.GetResponseStream();
                if (r != null)
                {
                    string respStr;
                    using (var reader = new StreamReader(r))
                    {
                        respStr = reader.ReadToEnd();
                    }
                    PluginContext.Log.Info(respStr);
                    // A body without an ErrorMessage field, or one that deserializes to null,
                    // falls back to using the whole raw text as the error.
                    var resp = JsonConvert.DeserializeObject<Response>(respStr);
                    if (!string.IsNullOrEmpty(resp?.ErrorMessage))
                    {
                        error = resp.ErrorMessage;
                    }
                    else
                    {
                        error = respStr;
                    }
                    return respStr;
                }
                else
                {
                    error = ex.Message;
                    // Only this no-response branch also shows a message to the operator; the other
                    // failure paths just log and set error.
                    PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, MOPLoyaltyPlugin.PluginName);
                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        private static string Send(object request, string method, string url, out string error)
        {
            try
            {
                // Null properties are kept as explicit JSON nulls, the output is indented, and
                // numbers pass through FormatNumbersAsTextConverter.
                string requestStr = JsonConvert.SerializeObject(request,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Include,
                                    Formatting = Formatting.Indented,
                                    Converters = new List<JsonConverter>(){new FormatNumbersAsTextConverter()}
                                });
                WebClient webClient = new WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(requestStr);
                // The HTTP method comes from the caller; both current callers pass "POST".
                string response = webClient.UploadString(url, method, requestStr);
                PluginContext.Log.Info(response);
                error = null;
                return response;
            }
            catch (WebException ex)
            {
                // The error handling from here down matches Get, including the operator message
                // when no response is available.
                var r = ex.Response?.GetResponseStream();
                if (r != null)
                {
                    string respStr;
                    using (var reader = new StreamReader(r))
                    {
                        respStr = reader.ReadToEnd();
                    }
                    PluginContext.Log.Info(respStr);
                    var resp = JsonConvert.DeserializeObject<Response>(respStr);
                    if (!string.IsNullOrEmpty(resp?.ErrorMessage))
                    {
                        error = resp.ErrorMessage;
                    }
                    else
                    {
                        error = respStr;
                    }
                    return respStr;
                }
                else
                {
                    error = ex.Message;
                    PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, MOPLoyaltyPlugin.PluginName);
                    PluginContext.Log.Error(ex.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
    }
}
