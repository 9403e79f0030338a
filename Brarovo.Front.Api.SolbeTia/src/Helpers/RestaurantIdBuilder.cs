/*
 * Joins organization, terminal and optional crm ids into one restaurant id with no separator. Such
 * an id is split back either by fixed 36-character widths or by a given delimiter.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class RestaurantIdBuilder
    {
        /// <summary>
        /// 36 is the length of a hyphenated Guid string. Splitting without a delimiter relies on
        /// the first two parts having exactly this length.
        /// </summary>
        private static int GUID_LENGTH = 36;

        public static string Build(string organizationId, string terminalId)
        {
            return organizationId + terminalId;
        }

        public static string Build(string organizationId, string terminalId, string crmId)
        {
            return organizationId + terminalId + crmId;
        }

        public static (string organizationId, string terminalId, string crmId) GetRestaurantInfoFromRestaurantId(string restaurantId, string delimiter = "")
        {
            if (string.IsNullOrEmpty(restaurantId))
            {
                return (null, null, null);
            }

            string organizationId = null;
            string terminalId = null;
            string crmId = null;
            
            if (string.IsNullOrEmpty(delimiter))
            {
                // An 80-character id gives organization 0–35, terminal 36–71 and crm the last 8. A
                // 50-character id yields only the organization, and its last 14 characters are
                // dropped.
                if (restaurantId.Length < GUID_LENGTH)
                {
                    return (restaurantId, null, null);
                }

                organizationId = restaurantId.Substring(0, GUID_LENGTH);
                if (restaurantId.Length >= 2 * GUID_LENGTH)
                {
                    terminalId = restaurantId.Substring(GUID_LENGTH, GUID_LENGTH);
                }

                if (restaurantId.Length > 2 * GUID_LENGTH)
                {
                    crmId = restaurantId.Substring(2 * GUID_LENGTH);
                }
            }
            else
            {
                // RemoveEmptyEntries drops the empty pieces that adjacent delimiters would
                // produce, which shifts later parts forward. Parts after the third are ignored.
                string[] ids = restaurantId.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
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
