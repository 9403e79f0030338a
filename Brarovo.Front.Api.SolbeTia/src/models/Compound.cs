/*
 * Compound position with its template, name, quantity, a primary-part flag and the modifiers
 * applied to it.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class Compound
    {
        public string? positionId { get; set; }
        public bool isPrimary { get; set; }
        public string? templateId { get; set; }
        public string? name { get; set; }
        public decimal qty { get; set; }
        public List<Item> appliedModifiers { get; set; }
    }
}
