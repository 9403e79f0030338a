// Stand-in for the remote servers and devices the plug-ins reach over the network: one program bound to 127.0.0.1,
// at the address given by --urls (default http://127.0.0.1:7080), that the plug-ins' settings point at.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:7080");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            new TimeRecorderDevice().Map(app, "/td10xml");
            new LoyaltyAdapterApi(System.IO.Path.Combine(AppContext.BaseDirectory, "loyalty-coupons.json")).Map(app, "/api/v1/", "/braratro/");
            new LorbebexPaymentService().Map(app);
            new LorbebexWebSocket().Map(app);
            new LorbebexPluginApi().Map(app);
            new DigitalSignageFiles().Map(app, "/digital-signage");
            app.Start();
            Console.WriteLine($"Servers listening on {string.Join(", ", app.Urls)}");
            app.WaitForShutdown();
        }
    }
}
