/*
 * Property bag of envelope fields that ConnnectRequest and Request inherit: a Guid id, plugin
 * method and name, a success flag, several string ids and an integer timeout.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.models
{
    public class BaseServiceModel
    {
        public Guid id { get; set; }
        public string pluginMethod { get; set; }
        public bool success { get; set; }
        public string pluginName { get; set; }
        public string organizationId { get; set; }
        public string crmId { get; set; }
        public string terminalId { get; set; }
        public string pluginModuleId { get; set; }
        public int timeout { get; set; }
    }
}
