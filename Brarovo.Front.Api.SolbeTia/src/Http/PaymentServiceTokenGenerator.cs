using Brarovo.Front.Api.Plugins.Common.Http;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.Http
{
    public static class PaymentServiceTokenGenerator
    {
        private static class AuthConsts
        {
            public const string ISSUER = "LorbebexPayment";
            public const string AUDIENCE = "LorbebexPayment";
            public const string SIGNING_KEY = "<SIGNING_KEY>";

            public static class Claims
            {
                public const string ORGANIZATION_ID = "organization_id";
                public const string TERMINAL_ID = "terminal_id";
                public const string CRM_ID = "crm_id";

            }
        }

        // generate jwt auth token
        public static string GenerateToken(string organizationId, string terminalId, string crmId)
        {
            var claims = new Dictionary<string, string>()
            {
                { AuthConsts.Claims.ORGANIZATION_ID, organizationId },
                { AuthConsts.Claims.TERMINAL_ID, terminalId },
                { AuthConsts.Claims.CRM_ID, crmId }
            };

            var token = JwtTokenGenerator.GenerateToken(
                claims,
                AuthConsts.ISSUER,
                AuthConsts.AUDIENCE,
                DateTimeOffset.Now.AddDays(365),
                AuthConsts.SIGNING_KEY
                );

            return token;
        }
    }
}
