/*
 * Accepts log entries posted by the client and appends them to the client log file: as ERROR when
 * the request's level is error, and as INFO otherwise.
 */
using Microsoft.AspNetCore.Mvc;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.DigitalSignage.Log;

namespace Brarovo.Front.Api.DigitalSignage.Infrastructure.Http
{
    public class ClientLoggerController : ControllerBase
    {
        private readonly ClientLogger clientLogger;

        public ClientLoggerController()
        {
            // Each controller instance builds its own ClientLogger and so looks up the log path
            // again.
            this.clientLogger = new ClientLogger();
        }

        [HttpPost]
        public void Log([FromBody] LogRequest request)
        {
            if (request.IsError())
            {
                this.clientLogger.Error(request.Data, request.Time);
            }
            else
            {
                this.clientLogger.Info(request.Data, request.Time);
            }
        }
    }
}
