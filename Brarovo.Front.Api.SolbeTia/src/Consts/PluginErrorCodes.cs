/*
 * Defines string error codes, and each constant's value is exactly its own name, so the text sent
 * matches the identifier.
 */
namespace Brarovo.Front.Api.SolbeTia.Consts
{
    /// <summary>
    /// These are compile-time constants, so assemblies that use them hold copies of the values;
    /// changing a value means rebuilding those assemblies too.
    /// </summary>
    public static class PluginErrorCodes
    {
        public const string INVALID_INPUT = "INVALID_INPUT";
        public const string PAYMENT_ERROR = "PAYMENT_ERROR";
        public const string TABLE_NOT_FOUND = "TABLE_NOT_FOUND";
        public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";
        public const string INTERNAL_ERROR = "INTERNAL_ERROR";
        public const string ORDER_DELETED = "ORDER_DELETED";
        public const string ORDER_ALREADY_CLOSED = "ORDER_ALREADY_CLOSED";
        public const string SUM_MISMATCH = "SUM_MISMATCH";
        public const string ORDER_BLOCKED = "ORDER_BLOCKED";
        public const string SUM_IS_GREATER = "SUM_IS_GREATER";
        public const string ORDER_ALREADY_HOLDED = "ORDER_ALREADY_HOLDED";
        public const string ORDER_HAS_ANOTHER_PAYMENTS = "ORDER_HAS_ANOTHER_PAYMENTS";
        public const string PAYMENT_ALREADY_REGISTERED = "PAYMENT_ALREADY_REGISTERED";
        public const string PAYMENT_TYPE_NOT_SUPPORTED = "PAYMENT_TYPE_NOT_SUPPORTED";
        public const string DISCOUNT_NOT_REGISTERED = "DISCOUNT_NOT_REGISTERED";
        public const string TIMEOUT = "TIMEOUT";
    }
}
