/*
 * Item variant carrying compound details; ItemConverter produces it for type Compound.
 */
namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class CompoundItem : Item
    {
        public Compound compound { get; set; }
    }
}
