/*
 * Standalone reply shape that repeats most envelope fields without inheriting BaseServiceModel and
 * has no crmId or timeout. It adds an untyped data, an error code and a description preset to a
 * fixed success text.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class Response
    {
        public Guid id { get; set; }
        public bool success { get; set; }
        public string pluginName { get; set; }
        public string pluginMethod { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string pluginModuleId { get; set; }
        public object data { get; set; }
        public string errorCode { get; set; }
        public string description { get; set; } = "Успешно";
    }
}
