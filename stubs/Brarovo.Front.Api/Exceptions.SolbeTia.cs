// Stand-in for the host SDK's payment and entity exceptions, as 001 (SolbeTia) throws and catches them.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>A payment system refuses the payment; the host shows the message.</summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canBeSkipped = false) : base(message)
        {
            Details = message;
            Reason = canBeSkipped ? "CanBeSkipped" : "Failed";
        }

        public string Details { get; }
        public string Reason { get; }
    }

    /// <summary>The user cancelled the payment.</summary>
    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment cancelled") { }
    }

    /// <summary>The entity is being edited in another operation.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}
