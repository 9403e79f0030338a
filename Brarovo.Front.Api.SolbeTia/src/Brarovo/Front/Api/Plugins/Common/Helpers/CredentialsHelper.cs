/*
 * Obtains operation credentials from the plugin host, using either a given user or a PIN. A blank
 * PIN falls back to DefaultPin. Failures are logged and then rethrown to the caller.
 */
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;

namespace Brarovo.Front.Api.Plugins.Common.Helpers
{
    public static class CredentialsHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CredentialsHelper));
        
        public const string DefaultPin = "12344321";

        /// <summary>
        /// Uses the host's shared PluginContext.Operations service.
        /// </summary>
        public static ICredentials GetCredentials(string pin = null, IUser user = null)
        {
            return GetCredentials(PluginContext.Operations, pin, user);
        }

        public static ICredentials GetCredentials(IOperationService operations, string pin = null, IUser user = null)
        {
            if (operations == null)
            {
                throw new ArgumentNullException(nameof(operations));
            }

            var credentialPin = string.IsNullOrWhiteSpace(pin) ? DefaultPin : pin;
            try
            {
                // A user takes priority over any PIN. Each call passes a new Guid to
                // AuthenticateByUser, so no two calls reuse the same value.
                return user != null 
                    ? operations.AuthenticateByUser(user, Guid.NewGuid()) 
                    : operations.AuthenticateByPin(credentialPin);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get braratroFront credentials", ex);
                throw;
            }
        }
    }
}
