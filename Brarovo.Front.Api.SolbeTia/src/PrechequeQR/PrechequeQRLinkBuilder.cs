/*
 * Builds the LINK-mode QR text: the pre-cheque URL with its trailing slashes removed, then a slash
 * and a query holding the restaurant id, the amount due and the order id.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Plugins.Common.Http;

namespace Brarovo.Front.Api.SolbeTia.PrechequeQR
{
    public static class PrechequeQRLinkBuilder
    {
        public static string BuildLink(string prechequeUrl, string restaurantId, Guid orderId, IOrder order)
        {
            string amount = null;
            if (order != null)
            {
                // The amount due is the order total minus processed payments, truncated toward
                // zero: 1250.90 - 500 gives "750". With a null order the amount is left out.
                amount = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum).ToString();
            }
            var query = new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(restaurantId))
            {
                query.Add("restarauntId", restaurantId);
            }

            if (!string.IsNullOrWhiteSpace(amount))
            {
                query.Add("amount", amount);
            }

            query.Add("orderId", orderId.ToString());

            var queryString = QueryBuilder.BuildQuery(query);

            return prechequeUrl.TrimEnd('/') + (string.IsNullOrWhiteSpace(queryString) ? "" : "/" + queryString);
        }
    }
}
