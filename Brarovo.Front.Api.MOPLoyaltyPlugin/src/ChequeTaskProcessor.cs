/*
 * Hooks into cash-register operations. Of all the before and after callbacks, only the pre-cheque
 * one does any work. Before a cheque, it logs the cheque task and its extensions. A past-order id
 * is handed to MOPLoyaltyPlugin.ReturnPastOrder. For a plain sale, it looks up the promotion data
 * stored for the order and drops from the sales list the products flagged as coffee subscriptions,
 * then returns the trimmed list. Cancellations, refunds, orders with no stored data and orders
 * with no such products produce null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin
{
    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        /// <summary>
        /// This hook and the other After and Before hooks apart from BeforeDoChequeAction have
        /// empty bodies, so those operations get no plugin work.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            
        }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            
        }

        /// <summary>
        /// Returns null whenever the sales are left untouched. It returns a result carrying the
        /// sales list only when at least one subscription product id was found.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info("PastOrderId: " + chequeExtensions.
                    PastOrderId.ToString());
                // Both objects are serialized with reference loops ignored, so cyclic object
                // graphs do not make Json.NET throw while logging.
                PluginContext.Log.Info("BeforeDoCheckAction\r\n" + JsonConvert.SerializeObject(chequeExtensions,
                    new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    }));
                PluginContext.Log.Info("BeforeDoCheckAction\r\n" + JsonConvert.SerializeObject(chequeTask,
                    new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    }));

                // This check runs before the refund and cancellation test. A cheque with a
                // past-order id therefore always goes to ReturnPastOrder and never reaches the
                // sales trimming.
                if (chequeExtensions.PastOrderId != null)  
                {
                    MOPLoyaltyPlugin.ReturnPastOrder(chequeExtensions.PastOrderId.Value); 
                    return null;
                }
                
                if (chequeTask.IsCancellation || chequeTask.IsRefund) return null;

                // Promotion data is stored under the order id. Without it, nothing is removed.
                var selnoviaData = Storage.GetData(chequeTask.OrderId);
                if (selnoviaData == null) return null;

                var sales = chequeTask.Sales;

                // Flattens the products of every promotion, keeps those with coffee set to true
                // and takes their product ids. Null data or null product lists collapse to an
                // empty list. Example: promotions with products [A coffee, B] and [C coffee] give
                // [A, C].
                var abonementProductIds = selnoviaData.data
                        ?.SelectMany(a => a.products?.Where(x => x.discount_type != null && x.coffee == true) ?? new List<ProductDescription>())
                        ?.Select(a => a.productId)
                        ?.ToList()
                    ?? new List<Guid>();

                if (abonementProductIds.Count == 0) return null;

                PluginContext.Log.Info("Abonements products: " + JsonConvert.SerializeObject(abonementProductIds.ToList()));

                if (abonementProductIds != null &&
                    abonementProductIds.Count > 0)
                {
                    // Each id removes at most the first sale with that product id. Ids [A, A]
                    // remove two A lines, while a single A removes only one of several A lines.
                    foreach (var product_id in abonementProductIds)
                        sales.Remove(sales.FirstOrDefault(a => a.ProductId == product_id));
                }

                PluginContext.Log.Info("new sales: " + JsonConvert.SerializeObject(sales));

                // The same sales collection, now changed in place, is returned as the replacement
                // list.
                return new BeforeDoChequeActionResult
                {
                    Sales = sales
                };
            }
            catch (System.Exception e)
            {
                // Any exception from logging, storage lookup or removal is logged and turned into
                // a null result instead of reaching the caller.
                PluginContext.Log.Error(e.ToString());

                return null;
            }
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            
        }
    }
}
