using System;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class RestarauntIdBuilder
    {
        private static int GUID_LENGTH = 36;

        public static string Build(string organizationId, string terminalId)
        {
            return organizationId + terminalId;
        }

        public static string Build(string organizationId, string terminalId, string crmId)
        {
            return organizationId + terminalId + crmId;
        }

        public static (string organizationId, string terminalId, string crmId) GetRestrauntInfoFromRestrauntId(string restarauntId, string delimitter = "")
        {
            if (string.IsNullOrEmpty(restarauntId))
            {
                return (null, null, null);
            }

            string organizationId = null;
            string terminalId = null;
            string crmId = null;
            
            if (string.IsNullOrEmpty(delimitter))
            {
                if (restarauntId.Length < GUID_LENGTH)
                {
                    return (restarauntId, null, null);
                }

                organizationId = restarauntId.Substring(0, GUID_LENGTH);
                if (restarauntId.Length >= 2 * GUID_LENGTH)
                {
                    terminalId = restarauntId.Substring(GUID_LENGTH, GUID_LENGTH);
                }

                if (restarauntId.Length > 2 * GUID_LENGTH)
                {
                    crmId = restarauntId.Substring(2 * GUID_LENGTH);
                }
            }
            else
            {
                string[] ids = restarauntId.Split(new string[] { delimitter }, StringSplitOptions.RemoveEmptyEntries);
                if (ids.Length >= 1)
                {
                    organizationId = ids[0];
                }

                if (ids.Length >= 2)
                {
                    terminalId = ids[1];
                }

                if (ids.Length >= 3)
                {
                    crmId = ids[2];
                }
            }

            return (organizationId, terminalId, crmId);
        }
    }
}
