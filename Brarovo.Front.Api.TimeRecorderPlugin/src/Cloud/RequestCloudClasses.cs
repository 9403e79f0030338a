/*
 * Holds the JSON request types exchanged with the cloud side. ARequest<T> is the envelope: a
 * command, a requestId, and a data payload of any type T. The payload classes extend the punch and
 * card base shapes, or describe a date and time to set. Newtonsoft.Json attributes fix the wire
 * names. Properties marked Required.Always must be present and non-null when reading, or
 * deserialization fails. Numeric ids go through ParseStringToIntConverter, so they travel as
 * quoted strings.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.TimeRecorderPlugin.Dtos;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    #region Base Class

    public class ARequest<T>
    {
        /// <summary>
        /// The command's string form comes from the StringEnumConverter declared on
        /// EnumCloudCommand itself, so SetDate is written as "setdate". ItemConverterType only
        /// applies to collection items, so it has no effect on this property.
        /// </summary>
        [JsonProperty("command", ItemConverterType = typeof(StringEnumConverter))]
        public EnumCloudCommand CloudCommand { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("requestId")]
        public string RequestId { get; set; }
    }
    #endregion

    #region PUNCHES

    public class AddPunchCloudClass: PunchCloudClass
    {
        /// <summary>
        /// This property is a non-nullable int, unlike the inherited ids. A quoted value such as
        /// "17" is parsed to 17 by the converter.
        /// </summary>
        [JsonProperty("cardNo", Required = Required.Always), JsonConverter(typeof(ParseStringToIntConverter))]
        public int CardNo { get; set; }

        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter), Required = Required.Always)]
        public EnumStampIndexState State { get; set; }

        /// <summary>
        /// With DefaultValueHandling.Ignore, a null In or Out is left out of the written JSON
        /// entirely rather than sent as null.
        /// </summary>
        [JsonProperty("in", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime? In { get; set; }

        [JsonProperty("out", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime? Out { get; set; }
    }
    #endregion

    #region SET DATE AND TIME

    /// <summary>
    /// Carries a date and time split into separate string parts under "date" and "time".
    /// </summary>
    [PublicAPI]
    public class SetDateTimeCloud
    {
        [UsedImplicitly, JsonProperty("date")]
        public SetDateTimeCloudDate Date { get; set; }

        [UsedImplicitly, JsonProperty("time")]
        public SetDateTimeCloudTime Time { get; set; }
    }

    [PublicAPI]
    public class SetDateTimeCloudDate
    {
        [UsedImplicitly, JsonProperty("year")]
        public string Year { get; set; }

        [UsedImplicitly, JsonProperty("month")]
        public string Month { get; set; }

        [UsedImplicitly, JsonProperty("day")]
        public string Day { get; set; }
    }
    [PublicAPI]
    public class SetDateTimeCloudTime
    {
        [UsedImplicitly, JsonProperty("hour")]
        public string Hour { get; set; }

        [UsedImplicitly, JsonProperty("minute")]
        public string Minute { get; set; }

        /// <summary>
        /// When Second is null, the "second" key is omitted from the output, so a time can be sent
        /// with only hour and minute.
        /// </summary>
        [UsedImplicitly, JsonProperty("second", NullValueHandling = NullValueHandling.Ignore)]
        public string Second { get; set; }
    }

    #endregion

    #region EMPLOYEE
    /// <summary>
    /// Extends the card base with the employee's name, group, user type, text lines and lock state.
    /// </summary>
    public class AddCardCloudClass : CardCloudClass
    {
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// This field is not required, so a missing or null groupId leaves GroupId null. A quoted
        /// value such as "3" becomes 3.
        /// </summary>
        [JsonProperty("groupId"), JsonConverter(typeof(ParseStringToIntConverter))]
        public int? GroupId { get; set; }

        [JsonProperty("userType", ItemConverterType = typeof(StringEnumConverter))]
        public EnumUserType UserType { get; set; }

        [JsonProperty("header")]
        public string Header { get; set; }

        [JsonProperty("text1")]
        public string Text1 { get; set; }

        [JsonProperty("text2")]
        public string Text2 { get; set; }

        [JsonProperty("text3")]
        public string Text3 { get; set; }

        /// <summary>
        /// The initializer means that a payload which omits "state" leaves the employee at Valid
        /// rather than the enum's default value.
        /// </summary>
        [JsonProperty("state", ItemConverterType = typeof(StringEnumConverter))]
        public EnumUserLockedState State { get; set; } = EnumUserLockedState.Valid;
    }
    #endregion
}
