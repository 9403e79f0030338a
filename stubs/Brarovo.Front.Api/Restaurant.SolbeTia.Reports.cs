// Stand-in for the host program behind the SDK, the parts 001's (SolbeTia) reports and bills use: the cafe sessions
// the host keeps (each opened and closed with the cafe session; the plug-ins hear CafeSessionOpening and
// CafeSessionClosing while it is still open), and the bill cheque printed with what the plug-ins' BillChequePrinting
// handlers add to it.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Organization;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.Stub
{
    public sealed class CafeSession : ICafeSession
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
        [JsonIgnore] public ICashRegister CashRegister { get; set; }
    }

    public sealed partial class Restaurant
    {
        [JsonIgnore] public List<CafeSession> CafeSessions { get; } = new List<CafeSession>();

        public IEnumerable<ICafeSession> GetCafeSessions() { lock (CafeSessions) return SessionsWithOpenOne().ToList(); }

        // A session already open when the host started is taken as opened at the start of the day.
        private List<CafeSession> SessionsWithOpenOne()
        {
            if (IsCafeSessionOpen && (CafeSessions.Count == 0 || CafeSessions.Last().CloseTime != null))
                CafeSessions.Add(new CafeSession { Number = CafeSessionNumber = Math.Max(CafeSessionNumber, 1), OpenTime = DateTime.Today, CashRegister = CashRegisters.FirstOrDefault() });
            return CafeSessions;
        }

        partial void OnCafeSessionOpened()
        {
            var session = new CafeSession { Number = ++CafeSessionNumber, OpenTime = DateTime.Now, CashRegister = CashRegisters.FirstOrDefault() };
            lock (CafeSessions)
                CafeSessions.Add(session);
            CafeSessionSubject.OnNext(new EntityChangedEventArgs<ICafeSession>(session, EntityEventType.Created));
            cafeSessionOpening.OnNext((null, null));
        }

        partial void OnCafeSessionClosing()
        {
            cafeSessionClosing.OnNext((null, null));
            lock (CafeSessions)
            {
                SessionsWithOpenOne().Last().CloseTime = DateTime.Now;
            }
        }

        partial void OnCafeSessionClosed()
        {
            lock (CafeSessions)
                CafeSessionSubject.OnNext(new EntityChangedEventArgs<ICafeSession>(CafeSessions.Last(), EntityEventType.Removed));
        }

        /// <summary>Prints the order's bill: the parts each plug-in's BillChequePrinting handler adds to it.</summary>
        public IReadOnlyList<BillCheque> PrintBillCheque(IOrder order)
        {
            List<Func<Guid, BillCheque>> handlers;
            lock (billChequeHandlers)
                handlers = billChequeHandlers.ToList();
            return handlers.Select(x => x(order.Id)).Where(x => x != null).ToList();
        }
    }
}
