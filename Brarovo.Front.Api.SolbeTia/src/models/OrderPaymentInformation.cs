/*
 * Mutable payment state flags and a paid amount; payment_started is a public field, and the rest
 * are properties.
 */
namespace Brarovo.Front.Api.SolbeTia.Models;

public class OrderPaymentInformation
{
    public bool payment_started = false;
    public decimal paid { get; set; } = 0;
    public bool wait_for_payment { get; set; } = false;
    public bool cancel { get; set; } = false;
    public bool payment_succesful { get; set; } = false;
}
