/*
 * Body of a fiscal operation sent to CloudService, with type "open" or "close", the chosen user's
 * Id and the typed PIN.
 */
using System;

namespace Brarovo.Front.Api.CloseFiscalSessionPlugin
{
    public class Request
    {
        
        public string type { get; set; }
        
        public Guid user { get; set; }
        
        public string pin { get; set; }
    }
}
