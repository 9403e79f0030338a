/*
 * Creates PaymentData records and finds them again in the JSON custom data of external payments,
 * matching a record to a request by its id or by the bank payment id.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SolbeTia.Models;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class PaymentDataHelper
    {
        public static PaymentData Create(Guid requestId, string pointOfSaleName, string bankPaymentId)
        {
            return new PaymentData
            {
                id = requestId,
                name = pointOfSaleName,
                bankPaymentId = bankPaymentId
            };
        }

        /// <summary>
        /// Looks only at payments of the given type and skips any whose additional data is not
        /// external or holds no custom string; it returns the first record that IsSameRequest
        /// accepts. A null order, payment list or type gives null.
        /// </summary>
        public static PaymentData Find(IOrder order, IPaymentType paymentType, Guid requestId, string bankPaymentId)
        {
            if (order?.Payments == null || paymentType == null)
            {
                return null;
            }

            foreach (var paymentItem in order.Payments.Where(x => x.Type.Id == paymentType.Id))
            {
                var customStr = (paymentItem.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData;
                if (customStr == null)
                {
                    continue;
                }

                var paymentData = JsonConvert.DeserializeObject<PaymentData>(customStr);

                if (IsSameRequest(paymentData, requestId, bankPaymentId))
                {
                    return paymentData;
                }
            }

            return null;
        }

        public static bool IsSameRequest(PaymentData paymentData, Guid requestId, string bankPaymentId)
        {
            if (paymentData == null)
            {
                return false;
            }

            // A matching request id wins; otherwise a non-empty bankPaymentId must equal the
            // stored one, so a null or empty id never matches records that lack one.
            if (paymentData.id == requestId)
            {
                return true;
            }

            return !string.IsNullOrEmpty(bankPaymentId) && paymentData.bankPaymentId == bankPaymentId;
        }
    }
}
