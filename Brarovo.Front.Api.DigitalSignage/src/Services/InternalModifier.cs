/*
 * Holds a modifier's name, amounts, optional sum and grill-related flags as plain settable
 * properties, with no behavior of its own.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services
{
    internal class InternalModifier
    {
        public bool SmartGrill { get; set; }

		public decimal DefaultAmount { get; set; }

		public decimal Amount { get; set; }

		public string Name { get; set; }

	    public bool PrintGrillSlip { get; set; }

	    public decimal? Sum { get; set; }
    }
}
