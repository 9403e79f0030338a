using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.MOPLoyaltyPlugin;
using Brarovo.Front.Api.MOPLoyaltyPlugin.Properties;
using Brarovo.Front.Api.Stub;
using FrontHost;
using Newtonsoft.Json;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>Starts the loyalty adapter stand-in (stubs/Servers) on a free port and points 006's settings at it.</summary>
    public sealed class LoyaltyServer : IDisposable
    {
        private readonly Process server;

        public LoyaltyServer()
        {
            server = FrontHostRun.StartServers(out var port);
            Settings.Default["coupons_url"] = $"http://127.0.0.1:{port}/api/v1/";
            Settings.Default["transactions_url"] = $"http://127.0.0.1:{port}/braratro/";
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }

    /// <summary>006 MOPLoyaltyPlugin: its cheque processor run from FrontHost, its server and storage calls in process.</summary>
    public class MOPLoyaltyTests : IClassFixture<LoyaltyServer>
    {
        private const string Dll = "Brarovo.Front.Api.MOPLoyaltyPlugin.dll";
        private const string Espresso = "0e4d1c2a-0000-4000-8000-000000000051";
        private const string LoyaltyData = "Brarovo.Front.Api.SelnoviaPlugin.SelnoviaData";

        /// <summary>The lines a host in this process reads, queued before it runs.</summary>
        private readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();
        private readonly StringWriter output = new StringWriter();
        private readonly Host host;

        public MOPLoyaltyTests() => host = new Host(new QueueReader(input), output, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        [Fact]
        public void StartRegistersTheChequeProcessor()
        {
            Assert.Contains("cheque task processor: Brarovo.Front.Api.MOPLoyaltyPlugin.ChequeTaskProcessor", FrontHostRun.Run(Dll, null, "state"));
        }

        [Fact]
        public void SaleChequeOfALoyaltyOrderLeavesOutItsSubscriptionProducts()
        {
            var output = FrontHostRun.Run(Dll, null, "order Espresso Cheesecake", "order Espresso Cheesecake",
                $"extdata 43 {LoyaltyData} {{\"data\":[{{\"products\":[{{\"productId\":\"{Espresso}\",\"coffee\":true}}]}}]}}",
                "cheque 43 cancel", "cheque 43 refund", "cheque 43", "cheque 44");
            Assert.Contains("cheque cancel of order 43: Espresso 150, Cheesecake 320", output);
            Assert.Contains("cheque refund of order 43: Espresso 150, Cheesecake 320", output);
            Assert.Contains("cheque sale of order 43: Cheesecake 320", output);
            Assert.Contains("cheque sale of order 44: Espresso 150, Cheesecake 320", output);
        }

        [Fact]
        public void ChequeOfAPastOrderSendsItsStoredTransaction()
        {
            host.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Dll));
            var order = host.Restaurant.CreateOrder(host.Restaurant.Products);
            SyncStorage.AddData(order.Id, new TransactionRequest { View = new View { _orderId = order.Id.ToString(), _totalAmount = 470m } });
            input.Enqueue($"cheque {order.Number} past");
            host.Run();
            Assert.Contains($"\"_orderId\": \"{order.Id}\"", output.ToString());
            Assert.Contains("\"_totalAmount\": \"470.0\"", output.ToString());
            Assert.Matches("\\[info\\] \\{\"transactions\":\\d+\\}", output.ToString());
        }

        [Fact]
        public void QrInfoOfAKnownCouponHasItsPromotionAndOfAnUnknownOneTheServersError()
        {
            var info = Selnovia.GetQrInfo("mop-coffee-1", false, out var error);
            Assert.Null(error);
            Assert.Equal(("c-1001", "o-77", 9001, "Free espresso"),
                (info.CustomerInfo.CustomerId, info.OfferInfo.OfferId, info.Promotion.Id, info.Promotion.Languages.Language.Name));
            Assert.Null(Selnovia.GetQrInfo("nope", false, out error));
            Assert.Equal("Coupon NOPE not found in store 64390035", error);
        }

        [Fact]
        public void StorageKeepsLoyaltyDataAndTransactionOnTheOrderAndSyncStorageInCustomData()
        {
            var order = host.Restaurant.CreateOrder(host.Restaurant.Products);
            var transaction = new TransactionRequest { View = new View { _taxMode = new string('x', 40000) } };
            var data = new SelnoviaData { orderId = order.Id, data = new List<PromotionData> { new PromotionData { qr = "QR1" } } };
            Storage.AddData(data, PluginContext.Operations.CreateEditSession(), transaction);
            Assert.Equal("QR1", Storage.GetData(order.Id).data.Single().qr);
            Assert.Equal(31999, order.ExternalData["Brarovo.Front.Api.MOPTransactionData"].Length);
            Assert.Equal(JsonConvert.SerializeObject(transaction),
                order.ExternalData["Brarovo.Front.Api.MOPTransactionData"] + order.ExternalData["Brarovo.Front.Api.MOPTransactionData1"]);

            SyncStorage.AddData(order.Id, transaction);
            SyncStorage.AddOfferToList("QR1", order.Id);
            Assert.Equal(40000, SyncStorage.GetData(order.Id).View._taxMode.Length);
            Assert.Equal(new[] { "QR1" }, SyncStorage.GetOfferList());
        }

        [Fact]
        public void StorageKeepsTheTransactionOfAnOrderWithoutPromotions()
        {
            var order = host.Restaurant.CreateOrder(host.Restaurant.Products);
            var transaction = new TransactionRequest { View = new View { _orderId = order.Id.ToString() } };
            Storage.AddData(new SelnoviaData { orderId = order.Id }, PluginContext.Operations.CreateEditSession(), transaction);
            Assert.Equal(JsonConvert.SerializeObject(transaction), order.ExternalData["Brarovo.Front.Api.MOPTransactionData"]);
            Assert.NotNull(Storage.GetData(order.Id));
        }

        [Fact]
        public void ClearingTheOfferListKeepsTheStoredTransactions()
        {
            var order = host.Restaurant.CreateOrder(host.Restaurant.Products);
            SyncStorage.AddData(order.Id, new TransactionRequest { View = new View { _orderId = order.Id.ToString() } });
            SyncStorage.AddOfferToList("QR1", order.Id);
            SyncStorage.ClearOfferList();
            Assert.Empty(SyncStorage.GetOfferList());
            Assert.Equal(order.Id.ToString(), SyncStorage.GetData(order.Id).View._orderId);
        }
    }
}
