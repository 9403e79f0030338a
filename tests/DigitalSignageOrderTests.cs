using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Two runs of FrontHost with 005 on the order data of stubs/data/DigitalSignage, the servers stand-in and the
    /// customer screen stand-in: the cashier's work on orders in the UI mode, then in the API mode.
    /// </summary>
    public sealed class DigitalSignageOrderSession : IDisposable
    {
        private const string Settings = "'DefaultCallTimeout':'00:00:01','InactivityChangeScreenTimeout':'00:00:03','KeepConfirmationScreenAfterBack':true,"
            + "'ShowPaymentScreenOnCompletedOrder':true,'ScreenRotation':2,'UseExternalDataToHideOrder':{'IsActive':true,'Key':'hide'},"
            + "'UseExternalDataToShowPaymentScreen':{'IsActive':true,'Key':'pay','Value':'1'}";

        private readonly List<string> data = new List<string>();

        public DigitalSignageOrderSession()
        {
            if (new DigitalSignageFactAttribute().Skip != null)
                return;
            var servers = FrontHostRun.StartServers(out var port);
            try
            {
                Data = NewData(port, Settings);
                var storage = Path.Combine(Data, "DataStorage/Brarovo.Front.Api.DigitalSignage");
                using (var done = new CancellationTokenSource())
                {
                    var watch = Task.Run(() => WatchDiscounts(Path.Combine(storage, "DiscountData.json"), done.Token));
                    Output = FrontHostRun.RunWith("Brarovo.Front.Api.DigitalSignage.dll", "--data", Data,
                        "sleep 8000",
                        "table 1 2", "add Burger", "modifier Cheese", "sleep 1500", "add Latte 1 L", "sleep 1500",
                        "compound Pizza Margherita Pepperoni", "serviceitem Delivery 100", "comment By the window", "pay Card 100 prepay",
                        "discount Staff", "sleep 300", "note no salt", "sleep 300", "discount Staff off", "discount Service", "sleep 1500",
                        "add Cookie", "sleep 1500", "remove Latte", "sleep 1500",
                        "screen pay", "pay Cash 2000", "sleep 300", "screen order", "sleep 300", "screen pay", "close", "screen main", "sleep 1000",
                        "table 2", "add Fries", "sleep 300", "screen pay", "pay Bonus 100", "sleep 1500",
                        "table 3", "extdata 3 pay 1", "add Fries", "sleep 500",
                        "table 4", "extdata 4 hide yes", "add Fries", "sleep 500",
                        "table 5", "extdata 5 hide yes", "extdata 5 TerminalLastSaveTime 0e4d1c2a-0000-4000-8000-000000000011", "add Fries", "sleep 500",
                        "table 6", "add Fries", "sleep 4000",
                        "cafe close 1111", "sleep 500");
                    done.Cancel();
                    watch.Wait();
                }
                Screens = ScreenLog(Data);
                RecommendationStorage = File.ReadAllText(Path.Combine(storage, "recommendation-storage.json"));
                DiscountsAtEnd = File.ReadAllText(Path.Combine(storage, "DiscountData.json"));

                var api = NewData(port, "'DefaultCallTimeout':'00:00:01','TerminalMode':'API_mode','TerminalNames':['Front 1']");
                FrontHostRun.RunWith("Brarovo.Front.Api.DigitalSignage.dll", "--data", api,
                    "sleep 3000",
                    "table 1", "add Burger", "modifier Cheese", "add Fries", "note Картофель=0/0/1", "sleep 500",
                    "terminal Front 2", "add Latte", "sleep 500", "terminal Front 1", "delivery New Pepperoni", "sleep 500");
                ApiScreens = ScreenLog(api);
            }
            finally
            {
                servers.Kill();
                servers.Dispose();
            }
        }

        /// <summary>The UI-mode run's data folder and output, and what its storage files held.</summary>
        public string Data { get; }
        public string Output { get; }
        /// <summary>The screens the customer screen stand-in got in each run, in order.</summary>
        public List<JObject> Screens { get; }
        public List<JObject> ApiScreens { get; }
        public string RecommendationStorage { get; }
        public string DiscountsKept { get; private set; }
        public string DiscountsAtEnd { get; }

        /// <summary>A data folder with the order data and the plug-in's settings; the cloud's files on the servers' port.</summary>
        private string NewData(int port, string settings)
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/DigitalSignage");
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DigitalSignage." + Guid.NewGuid())).FullName;
            data.Add(folder);
            File.Copy(Path.Combine(source, "restaurant.json"), Path.Combine(folder, "restaurant.json"));
            File.WriteAllText(Path.Combine(folder, "cloud.json"), File.ReadAllText(Path.Combine(source, "cloud.json")).Replace("127.0.0.1:7080", "127.0.0.1:" + port));
            var configs = Directory.CreateDirectory(Path.Combine(folder, "Configs", "Brarovo.Front.Api.DigitalSignage")).FullName;
            File.WriteAllText(Path.Combine(configs, "appsettings.json"),
                $"{{'AppSettings':{{'ServiceAddress':'http://127.0.0.1:{FrontHostRun.FreePort()}',{settings}}}}}".Replace('\'', '"'));
            return folder;
        }

        /// <summary>The screens from the customer screen stand-in's log, whose lines no other process writes between.</summary>
        private static List<JObject> ScreenLog(string folder)
        {
            const string update = " [customerScreen] CustomerScreenUpdated ";
            return File.ReadAllLines(Path.Combine(folder, "Logs/customerScreen.log"))
                .Where(x => x.Contains(update)).Select(x => JObject.Parse(x.Substring(x.IndexOf(update) + update.Length))).ToList();
        }

        /// <summary>Keeps the last discount records the plug-in wrote while the run went on.</summary>
        private void WatchDiscounts(string path, CancellationToken done)
        {
            while (!done.IsCancellationRequested)
            {
                try
                {
                    var text = File.Exists(path) ? File.ReadAllText(path) : null;
                    if (text?.Contains("OrderId") == true)
                        DiscountsKept = text;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            foreach (var folder in data)
                Directory.Delete(folder, true);
        }
    }

    public class DigitalSignageOrderTests : IClassFixture<DigitalSignageOrderSession>
    {
        private readonly DigitalSignageOrderSession session;

        public DigitalSignageOrderTests(DigitalSignageOrderSession session) => this.session = session;

        private static List<JObject> Orders(List<JObject> screens, int number) => screens.Where(x => (x["order"] as JObject)?["number"]?.Value<int>() == number).ToList();

        /// <summary>The screens from the first of that order's on.</summary>
        private static List<JObject> From(List<JObject> screens, int number) => screens.Skip(screens.IndexOf(Orders(screens, number).First())).ToList();

        /// <summary>The order's lines as depth:name x amount @ price; none without an order.</summary>
        private static string Items(JObject screen) => screen["order"] is JObject order
            ? string.Join("|", order["items"].Select(x => $"{x["depth"]}:{x["name"]}x{x["amount"]}@{(x["price"] as JObject)?["value"]}"))
            : "";

        /// <summary>A sum of the order, its digits only (the group separator is the culture's).</summary>
        private static string Sum(JObject screen, string name) => Regex.Replace((string)screen["order"][name]["value"], @"\D", "");

        [DigitalSignageFact]
        public void OrderIsMirroredWithItemsSumsAndCorrectionsOnlyWhenItChangesAndClearedWhenIdle()
        {
            var order = Orders(session.Screens, 1);
            var full = order.Last(x => !(bool)x["isCompletedScreen"]);
            Assert.Equal("0:Deliveryx@100|0:Burgerx1@350|1:Onionx0@|1:Cheesex1@40|0:Cookiex1@90|0:Pizzax1@|1:Margheritax@300|1:Pepperonix@350", Items(full));
            Assert.Equal("By the window", (string)full["order"]["comment"]);
            Assert.Equal("100", Sum(full, "prepayment"));
            Assert.Contains(order, x => Items(x).Contains("0:Latte Lx1@180"));
            Assert.Contains(order, x => Sum(x, "discount") == "132" && Sum(x, "sumAfterCorrections") == "1188");
            Assert.Contains(order, x => Sum(x, "increase") == "132" && Sum(x, "sumAfterCorrections") == "1452");
            var note = session.Output.Substring(session.Output.IndexOf("> note no salt"));
            Assert.Contains("NO CHANGES: OnOrderChanged", note.Substring(0, note.IndexOf("> discount Staff off")));

            Assert.Contains(From(session.Screens, 6), x => x["order"].Type == JTokenType.Null && !(bool)x["isCompletedScreen"]);
            Assert.True((bool)session.Screens.Last()["isClosedTillScreen"]);
        }

        [DigitalSignageFact]
        public void PayScreenShowsTheChangeStaysAfterBackAndTheCompletedOrder()
        {
            var order = Orders(session.Screens, 1);
            var pay = order.FindIndex(x => (bool)x["isPaymentScreen"]);
            Assert.Contains(order, x => (bool)x["isPaymentScreen"] && Sum(x, "changeSum") == "747");
            Assert.All(order.Skip(pay), x => Assert.True((bool)x["isPaymentScreen"] || (bool)x["isCompletedScreen"]));
            Assert.True((bool)order.Last()["isCompletedScreen"]);
            Assert.All(session.Screens.Skip(1), x => Assert.Equal(2, (int)x["screenRotation"]));
        }

        [DigitalSignageFact]
        public void PaymentWithADiscountTypeShowsItsSumKeptUntilTheCafeSessionCloses()
        {
            Assert.Contains(Orders(session.Screens, 2), x => Sum(x, "sumAfterCorrections") == "100" && Sum(x, "discount") == "20");
            var kept = JArray.Parse(session.DiscountsKept).Single();
            Assert.Equal(100m, (decimal)kept["ResultSumAfterDiscount"]);
            Assert.Equal("0e4d1c2a-0000-4000-8000-000000000063", (string)kept["PaymentTypeId"]);
            Assert.Equal("[]", session.DiscountsAtEnd);
        }

        [DigitalSignageFact]
        public void OrderExternalDataForcesThePayScreenOrHidesTheOrder()
        {
            Assert.Contains(Orders(session.Screens, 3), x => (bool)x["isPaymentScreen"] && Items(x) == "0:Friesx1@120");
            Assert.Contains(From(session.Screens, 5), x => x["order"].Type == JTokenType.Null && (bool)x["isCompletedScreen"]);
            Assert.DoesNotContain(Orders(session.Screens, 5), x => Items(x).Contains("Fries"));
        }

        [DigitalSignageFact]
        public void ApiModeShowsOnlyItsTerminalsOrdersWithoutMarkedLinesAndWithModifierText()
        {
            var screens = session.ApiScreens;
            Assert.Equal("0:Burgerx1@350|1:+ CHEESEx@40|1:БЕЗ ONIONx@", Items(screens.Last(x => (int?)x["order"]?["number"] == 1)));
            Assert.Contains(screens, x => Items(x).Contains("Fries"));
            Assert.DoesNotContain(screens, x => x["order"].Type != JTokenType.Null && (Items(x).Contains("Latte") || Items(x).Contains("Pepperoni")));
        }

        [DigitalSignageFact]
        public void AddedDishPopsUpAfterTheDelayWithImageNutritionAndAllergens()
        {
            var popups = session.Screens.Where(x => x["lastAddedItem"].Type != JTokenType.Null).Select(x => x["lastAddedItem"]).ToList();
            var burger = popups.First(x => (string)x["product"]["name"] == "Burger");
            Assert.EndsWith("/digital-signage/files/images/burger.jpg", (string)burger["imageName"]);
            Assert.Equal("Gluten, Sesame", (string)burger["product"]["productTags"]);
            Assert.StartsWith("480 ккал", (string)burger["product"]["foodValueCaloricity"]);
            var latte = popups.First(x => (string)x["product"]["name"] == "Latte");
            Assert.Equal("noimage.jpg", (string)latte["imageName"]);
            Assert.StartsWith("data:image/jpeg;base64,", (string)latte["image"]);
            Assert.Equal("L", (string)latte["product"]["scale"]);
            Assert.Contains("DishAnimationDelay: scheduled animation for Burger, delay: 1s", session.Output);
        }

        [DigitalSignageFact]
        public void RecommendationIsOfferedAndItsDiscountGoesToTheHostEditor()
        {
            var order = Orders(session.Screens, 1);
            var offers = order.Where(x => x["recommendations"].Type == JTokenType.Array).SelectMany(x => x["recommendations"]).ToList();
            Assert.Contains(offers, x => (string)x["title"] == "Cookie to the latte" && !(bool)x["products"][0]["inStopList"]);
            Assert.Contains(offers, x => (string)x["title"] == "Pie to the burger" && (bool)x["products"][0]["inStopList"]);
            // The discount is applied with the placeholder operation PIN, which no user of the stand-in has: refused.
            Assert.Contains("[error] Failed to apply recommendation discount: Wrong PIN code", session.Output);
            Assert.Contains(order, x => Items(x).Contains("Cookie"));
            var record = JObject.Parse(session.RecommendationStorage).Properties().Select(x => x.Value).OfType<JArray>().SelectMany(x => x)
                .Single(x => (string)x["RecommendationId"] == "0e4d1c2a-0000-4000-8000-0000000001a1");
            Assert.Equal(JTokenType.Null, record["AppliedAt"].Type);
            Assert.Equal("0e4d1c2a-0000-4000-8000-000000000105", (string)record["RecProductId"]);
        }

        [DigitalSignageFact]
        public void ErrorPaths()
        {
            // The first terminal to see the hiding data stamps the order, authenticated by the placeholder PIN that no
            // user of the stand-in has: refused, the order is not hidden.
            Assert.Contains("[error] OrderId", session.Output.Substring(session.Output.IndexOf("> table 4")));
            Assert.Contains("AuthenticationException: Wrong PIN code", session.Output);
            var four = From(session.Screens, 4);
            Assert.DoesNotContain(four.Take(four.IndexOf(Orders(session.Screens, 5).First())), x => x["order"].Type == JTokenType.Null);
        }
    }
}
