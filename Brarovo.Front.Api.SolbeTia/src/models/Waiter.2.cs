/*
 * Waiter identity: optional id, name and phone.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models
{
    public class Waiter
    {
        public Guid? id { get; set; }
        public string? name { get; set; }
        public string? phone { get; set; }
    }
}
