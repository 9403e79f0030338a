/*
 * Status report with a type, a status and error text. It is stamped with the local time when the
 * object is created.
 */
using System;
namespace Brarovo.Front.Api.CloseFiscalSessionPlugin
{
    public class StateRequest
    {

        public string type { get; set; }
        
        public string status { get; set; }
        
        public string errorMessage { get; set; }
        
        public DateTime date { get; set; } = DateTime.Now;
    }
}
