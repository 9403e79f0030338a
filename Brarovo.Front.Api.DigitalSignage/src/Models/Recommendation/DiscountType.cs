/*
 * Kind of recommendation discount; Fixed, being zero, is the value of any unset field.
 */
namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    public enum DiscountType
    {
        Fixed,
        Percent
    }
}
