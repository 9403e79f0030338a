/*
 * Request wrapper carrying a single View of the transaction.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    public class TransactionRequest
    {
        public View View { get; set; }
    }
}
