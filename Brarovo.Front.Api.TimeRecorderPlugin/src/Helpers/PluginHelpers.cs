/*
 * Shared static helpers for the plugin: JSON conversion that logs instead of throwing, TD10
 * error-code checks, debug logging gated by the DebugMode setting, string parsing and trimming,
 * XML namespace stripping, and enum to EnumMember text lookups, which every Legacy property in the
 * DTOs relies on.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.TimeRecorderPlugin.Cloud;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;
using Brarovo.Front.Api.TimeRecorderPlugin.Properties;
using System;
using System.CodeDom;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Helpers
{
    internal static class PluginHelpers
    {
        public const string FrontName = "TimeRecorder";

        public static string ToJson(this Object obj)
        {
            string result = string.Empty;
            try
            {
                // The settings' Error callback marks member errors handled, so those are logged
                // and skipped. Anything still thrown is logged and yields an empty string.
                result = JsonConvert.SerializeObject(obj, jsonSerializerSettings);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"ToJson :: {e.Message}", e);
            }
            return result;
        }

        public static T FromJson<T>(this string str)
            where T : class
        {
            T result = null;
            try
            {
                // Any failure, including a null input, yields null without logging here. Member
                // errors handled by the settings can leave a partly filled object.
                result = JsonConvert.DeserializeObject<T>(str, jsonSerializerSettings);
            }
            catch (Exception)
            {
                //ignore
            }

            return result;
        }

        /// <summary>
        /// A new settings object is created on each access. Reference loops are skipped instead of
        /// failing.
        /// </summary>
        private static JsonSerializerSettings jsonSerializerSettings => new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (obj, args) =>
            {
                var errorContext = args.ErrorContext;
                PluginContext.Log.Error(errorContext.Path, errorContext.Error);
                errorContext.Handled = true;
            }
        };



        /// <summary>
        /// Null throws with code 10000, 0 returns normally, and any other code throws with that
        /// code and its EnumErrorCodes text. A code with no EnumMember text, such as one not
        /// defined in the enum, gets an empty message.
        /// </summary>
        public static void GetErrorResult(int? errorCode, ErrorResponse error, string requestId = null)
        {
            if (errorCode == null)
            {
                throw new TimeRecorderException("Часы : 10000", "Данные не получены.", requestId);
            }

            if (errorCode.Value != 0)
            {
                throw new TimeRecorderException(
                    $"Часы : {errorCode.Value}",
                    ((EnumErrorCodes)errorCode.Value).GetEnumMemberValue() ?? string.Empty,
                    requestId);
            }
        }

        public static void Debug(this ILog log, Object data,
                                [CallerMemberName] string ClassName = "",
                                [CallerLineNumber] long LineNumber = 0,
                                [CallerFilePath] string filename = "")
        {
            // ClassName receives the calling member name. The JSON is built even when DebugMode is
            // off, because the check happens in the overload below.
            Debug(log, $"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n{data.ToJson()}");
        }

        public static void Debug(this ILog log, string text)
        {
            // Debug output goes to the Info level, tagged (DEBUG), and only while DebugMode is
            // true.
            if (Brarovo.Front.Api.TimeRecorderPlugin.Properties.Settings.Default.DebugMode)
            {
                log.Info($"(DEBUG) {text}");
            }
        }

        public static int ToInt32(this string str)
        {
            // Uses the invariant culture. A null string gives 0, and non-numeric text throws
            // FormatException.
            return Convert.ToInt32(str, CultureInfo.InvariantCulture);
        }

        public static string SubStr(this string str, int length)
        {
            // Trims first, then cuts: "  abcdef " with length 3 gives "abc".
            return str.Trim().Length <= length
                ? str.Trim()
                : str.Trim().Substring(0, length);
        }

        public static string RemoveAllNamespaces(this string xmlDocument)
        {
            return RemoveAllNamespaces(XElement.Parse(xmlDocument))
                .ToString();
        }

        private static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            if (!xmlDocument.HasElements)
            {
                XElement xElement
                    = new XElement(xmlDocument.Name.LocalName)
                    {
                        Value = xmlDocument.Value
                    };
                foreach (XAttribute attribute in xmlDocument.Attributes())
                {
                    xElement.Add(attribute);
                }

                return xElement;
            }
            // Elements with children keep only their local name and child elements and drop their
            // attributes and text. A StampIndex with children therefore loses its No attribute.
            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }


        public static T EnumMemberValueToEnum<T>(this string str)
           where T : Enum
        {
            var type = typeof(T);
            foreach (var item in Enum.GetNames(type))
            {
                // Single requires exactly one EnumMember attribute on each member compared before
                // a match, or it throws. The comparison is exact and case-sensitive.
                if (((EnumMemberAttribute[])type.GetField(item).
                    GetCustomAttributes(typeof(EnumMemberAttribute), true)).Single().Value == str)
                {
                    return (T)Enum.Parse(type, item);
                }
            }
            // No match returns default(T), the zero value of the enum.
            return default(T);
        }

        public static string GetEnumMemberValue<T>(this T value)
            where T : Enum
        {
            // The name from ToString must match a declared member. Combined flags, undefined
            // values and members without the attribute all give null.
            return typeof(T)
                .GetTypeInfo()
                .DeclaredMembers
                .SingleOrDefault(x => x.Name == value.ToString())
                ?.GetCustomAttribute<EnumMemberAttribute>(false)
                ?.Value;
        }
    }
}
