/*
 * Starts a WebSocket server on the loopback address, serving DocumentExtension at the root path,
 * unless one is already listening. The lock keeps concurrent calls from starting two servers.
 */
using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
   public partial class DocumentSocketServer
   {
      public const string PortSetting = "PLUGINS_SOCKET_PORT";
      public const int DefaultPort = 8246;

      private WebSocketServer _server;

      private void InitServer()
      {
         lock (this)
         {
            if (_server != null && _server.IsListening)
            {
               return;
            }

            try
            {
               // A missing or non-numeric PLUGINS_SOCKET_PORT value falls back to DefaultPort. A
               // failure is only logged, and since nothing is then listening, the next call tries
               // again.
               var port = int.TryParse(Environment.GetEnvironmentVariable(PortSetting), out var value) ? value : DefaultPort;
               _server = new WebSocketServer(IPAddress.Loopback, port);
               _server.AddWebSocketService<DocumentExtension>("/");
               _server.Start();
            }
            catch (Exception ex)
            {
               ApplicationLog.WriteError(ex);
            }
         }
      }
   }
}
