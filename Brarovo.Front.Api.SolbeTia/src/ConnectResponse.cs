/*
 * Data shapes that the settings exchange and the order queue share: a coded exception, the
 * settings reply and its data, the queued order change, and the cloud setting for the socket
 * address.
 */
using Brarovo.Front.Api.SolbeTia.models;
using System;
using System.CodeDom.Compiler;

namespace Brarovo.Front.Api.SolbeTia
{
    /// <summary>
    /// Carries a code from the reply next to the message; the code can be set only in the
    /// constructor.
    /// </summary>
    public class CodeException: Exception
    {
        public CodeException(string message, string code) : base(message) => errorCode = code;
        public string errorCode { get; private set; }
    }


    public class ObdatecData
    {
        public string access_token { get; set; }
        public string hash { get; set; }
        public ObdatecSettings settings { get; set; }
    }

    public class ConnectResponse
    {
        public ObdatecData data { get; set; }
        public string status { get; set; }
        public string errorCode { get; set; }
    }

    /// <summary>
    /// One queued order change; TableId is the order's first table at the time of the event.
    /// </summary>
    public class OrderAction
    {
        public Guid OrderId { get; set; }
        public Guid TableId { get; set; }
        public bool IsDeleted { get; set; }
    }
    public class CloudSettings
    {
        public string websocket_server { get; set; }
    }
}
