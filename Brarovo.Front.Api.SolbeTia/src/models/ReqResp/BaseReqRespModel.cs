/*
 * Fields shared by websocket requests and responses: message id, plugin module, name and method,
 * plus organization, terminal and crmId identifiers.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models.ReqResp
{
    public class BaseReqRespModel
    {
        public Guid id { get; set; }
        public string? pluginModuleId { get; set; }
        public string? pluginName { get; set; }
        public string? pluginMethod { get; set; }
        public string? organizationId { get; set; }
        public string? terminalId { get; set; }
        public string? crmId { get; set; }
    }
}
