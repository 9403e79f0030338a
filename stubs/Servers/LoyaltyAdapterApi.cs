// Stand-in for 006's loyalty adapter API (settings coupons_url, redeem_url, transactions_url), as 006's Selnovia
// calls it: GET coupons?storeId=&countryCode=&genericCouponCode=&isManual= answers the coupon's customer and offer
// with its promotion as Base64 XML, or {ErrorCode, ErrorMessage}; POST offers/{customer}/{offer}/redeem marks the
// offer redeemed; POST transactions/ keeps the transaction. The coupons it holds are read from loyalty-coupons.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class LoyaltyAdapterApi
    {
        private readonly object sync = new object();
        private readonly List<JsonObject> coupons;
        private readonly List<string> transactions = new List<string>();

        public LoyaltyAdapterApi(string couponsFile) =>
            coupons = JsonNode.Parse(File.ReadAllText(couponsFile)).AsArray().Select(x => x.AsObject()).ToList();

        public void Map(WebApplication app, string couponsPath, string transactionsPath)
        {
            app.MapGet(couponsPath + "coupons", (string storeId, string genericCouponCode) =>
            {
                lock (sync)
                {
                    var coupon = coupons.FirstOrDefault(x => (string)x["code"] == genericCouponCode && (string)x["storeId"] == storeId);
                    if (coupon == null)
                        return NotFound($"Coupon {genericCouponCode} not found in store {storeId}");
                    var offer = coupon["offer"].DeepClone().AsObject();
                    offer["PromotionXmlBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)coupon["promotionXml"]));
                    return Results.Json(new JsonObject { ["CustomerInfo"] = coupon["customer"].DeepClone(), ["OfferInfo"] = offer });
                }
            });
            app.MapPost(couponsPath + "offers/{customer}/{offer}/redeem", (string customer, string offer) =>
            {
                lock (sync)
                {
                    var coupon = coupons.FirstOrDefault(x => (string)x["customer"]["CustomerId"] == customer && (string)x["offer"]["OfferId"] == offer);
                    if (coupon == null)
                        return NotFound($"Offer {offer} of customer {customer} not found");
                    coupon["offer"]["Redeemed"] = true;
                    return Results.Json(coupon["offer"]);
                }
            });
            app.MapPost(transactionsPath + "transactions/", async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                lock (sync)
                {
                    transactions.Add(body);
                    Console.WriteLine($"transaction {transactions.Count} kept");
                    return Results.Json(new JsonObject { ["transactions"] = transactions.Count });
                }
            });
        }

        private static IResult NotFound(string message) =>
            Results.Json(new JsonObject { ["ErrorCode"] = "NOT_FOUND", ["ErrorMessage"] = message }, statusCode: 404);
    }
}
