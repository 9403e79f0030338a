/*
 * Records an order, its table and whether it was deleted; OrderId defaults to Guid.Empty.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class OrderAction
    {
        public Guid OrderId { get; set; } = Guid.Empty;

        public Guid TableId { get; set; }

        public bool IsDeleted { get; set; }
    }
}
