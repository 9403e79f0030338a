/*
 * Lists method-name strings: three upper-case service names for logs and health check, and nine
 * camelCase names for orders, payments, tables and the hall plan. The two groups use different
 * case styles.
 */
namespace Brarovo.Front.Api.SolbeTia.Consts
{
    public static class PluginMethods
    {
        public const string GET_LOG = "GET_LOG";
        public const string GET_LOG_TEXT = "GET_LOG_TEXT";
        public const string HEALTH_CHECK = "HEALTH_CHECK";
        public const string GET_ORDERS = "getOrders";
        public const string GET_ORDER_INFO = "getOrderInfo";
        public const string PAY_ORDER = "payOrder";
        public const string BEGIN_PAYMENT = "beginPayment";
        public const string CANCEL_PAYMENT = "cancelPayment";
        public const string GET_CURRENT_ORDER = "getCurrentOrder";
        public const string PAY_CURRENT_ORDER = "payCurrentOrder";
        public const string GET_HALL_PLAN = "getHallPlan";
        public const string GET_TABLES = "getTables";
    }
}
