/*
 * Keeps the latest page or document that a browser extension reports over a WebSocket, so the
 * tracker can ask which document and privacy state belong to a process. DocumentExtension
 * deserializes each incoming JSON message into a BrowserMessage and stores it in one of two static
 * LRU caches: by process id when the message has one, otherwise by lowercased process name.
 * GetDocument and IsPrivate read those same caches, trying the id first and then the name, and
 * GetDocument turns the message into a DocumentInfo. Constructing DocumentSocketServer replaces
 * both caches and starts a ten-second timer that calls InitServer again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;


namespace Plugins.Socket
{
   /// <summary>
   /// Shape of the JSON a browser extension sends; any field may be absent, and a null DocumentType
   /// means the Url is used as the document.
   /// </summary>
   public class BrowserMessage
   {

      public string ProcessName
      {
         get; set;
      }

      public int? ProcessId
      {
         get; set;
      }

      public string Title
      {
         get;

         set;
      }

      public bool? IsPrivate
      {
         get; set;
      }

      public string Url
      {
         get; set;
      }

      public string DocumentType
      {
         get;

         set;
      }

      public string Document
      {
         get; set;
      }

      public string DocumentName
      {
         get; set;
      }

      public string DocumentGroup
      {
         get; set;
      }
   }

   public partial class DocumentSocketServer
   {

      /// <summary>
      /// Shared by all instances and written by DocumentExtension; constructing a new
      /// DocumentSocketServer replaces it, dropping earlier entries.
      /// </summary>
      public static LruCache<int?, BrowserMessage> DocumentCacheById
      {
         get;
         private
         set;
      }

      public static LruCache<string, BrowserMessage> DocumentCacheByProcessName
      {
         get;
         private
         set;
      }

      public DocumentSocketServer()
      {
         // Both caches get the same settings: a null first argument and a one-minute expiration.
         int? cacheTimeout = null;
         var expirationTime = TimeSpan.FromMinutes(1);
         DocumentCacheById = new LruCache<int?, BrowserMessage>(cacheTimeout, expirationTime);
         DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(cacheTimeout, expirationTime);

         // Calls InitServer every 10000 ms for the life of the object, in addition to the call at
         // the end of the constructor.
         var timer = new Timer
         {
            AutoReset = true,
            Interval = 10000
         };

         timer.Elapsed += TimerElapsed;
         timer.Start();

         InitServer();

      }


      public static DocumentInfo GetDocument(string processName, int? processId)
      {
         var message = GetCachedDocument(processName, processId);

         return message is null ? null : CreateDocumentInfo(message);
      }

      private static DocumentInfo CreateDocumentInfo(BrowserMessage message)
      {

         // A message with no DocumentType is rewritten as a Url document and comes back here once;
         // the second pass has a type, so the recursion stops. The rewrite changes the cached
         // message itself, so later lookups see it as a Url.
         if (message.DocumentType is null)
         {
            return CreateDefaultDocumentInfo(message);
         }
         var documentType = message.DocumentType;
         // An explicit DocumentName or DocumentGroup wins; otherwise both are derived, and a Url
         // that does not parse yields no DocumentInfo at all.
         var documentName = message.DocumentName ?? CreateDocumentName(message.Document, documentType);
         if (documentName is null)
         {
            return null;
         }

         // The group is derived from the name, not from Document: for a Url it is the host, for a
         // Path the directory (C:\docs\a.txt gives C:\docs), and any other type uses the name as
         // its group.
         var documentGroup = message.DocumentGroup ?? CreateDocumentGroup(documentName, documentType);
         return new DocumentInfo
         {
            DocumentGroupName = documentGroup,
            DocumentName = documentName,
            DocumentType = documentType,
            Title = message.Title
         };
      }

      private static DocumentInfo CreateDefaultDocumentInfo(BrowserMessage message)
      {

         message.Document = message.Url;
         message.DocumentType = "Url";

         return CreateDocumentInfo(message);
      }

      private static string CreateDocumentName(string document, string documentType)
      {
         if (documentType != "Url")
         {
            return document;
         }


         var url = UriParserHelper.TryParse(document);
         if (url is null)
         {
            return null;
         }
         return url.ToString();
      }


      private static string CreateDocumentGroup(string document, string documentType)
      {

         if (documentType == "Url")
         {
            var url = UriParserHelper.TryParse(document);
            if (url is null)
            {
               return null;
            }

            return url.Host;
         }

         if (documentType != "Path")
         {
            return document;
         }


         return Path.GetDirectoryName(document);
      }

      public static bool? IsPrivate(string processName, int? processId)
      {
         var message = GetCachedDocument(processName, processId);

         return message?.IsPrivate;
      }

      /// <summary>
      /// Id lookup comes first; only on a miss is the process name lowercased, mapped through
      /// _mapProcessNames if listed, and lowercased again, matching the lowercased keys OnMessage
      /// writes.
      /// </summary>
      private static BrowserMessage GetCachedDocument(string processName, int? processId)
      {
         var message = DocumentCacheById.GetValueOrDefault(processId);
         if (message is null)
         {
            var key = (_mapProcessNames.GetValueOrDefault(processName.ToLower()) ?? processName).ToLower();
            message = DocumentCacheByProcessName.GetValueOrDefault(key);
         }

         return message;
      }

      private void TimerElapsed(object sender, ElapsedEventArgs e)
      {
         InitServer();
      }
      /// <summary>
      /// Keys are compared with the already lowercased process name; a name not listed here is used
      /// unchanged.
      /// </summary>
      public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
         {
            {"firefox.exe","firefox" },
            {"firefox-bin","firefox" },
            {"firefox","firefox" },
            {"firefox.app","firefox" },
{"firefox-bin.app","firefox" },
            {"Microsoft Edge.exe","firefox" },
            {"ü€","firefox" },
            {"Microsoft Edge Beta.exe","firefox" },
            {"Microsoft Edge Alpha.exe","firefox" },
            {"Microsoft Edge Dev.exe","firefox" }

         };
   }

   public class DocumentExtension : WebSocketBehavior
   {
      public DocumentExtension()
      {
         IgnoreExtensions = true;
      }

      protected override void OnMessage(MessageEventArgs e)
      {
         // Receive browser message and update cache.
         var msg = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
         // Messages without a ProcessId go to the name cache, keyed in lowercase to match
         // GetCachedDocument.
         if (msg.ProcessId == null)
         {
            DocumentSocketServer.DocumentCacheByProcessName[msg.ProcessName.ToLower()] = msg;
            return;
         }
         DocumentSocketServer.DocumentCacheById[msg.ProcessId.Value] = msg;
      }

      protected override void OnOpen()
      {

      }

      protected override void OnClose(CloseEventArgs e)
      {

      }

      protected override void OnError(ErrorEventArgs e)
      {

      }

   }


   public class SocketDocumentRetreiver : IDocumentRetreiver
   {
      /// <summary>
      /// Held so that the server, its caches and its timer are created together with this
      /// retriever.
      /// </summary>
      private DocumentSocketServer _documentSocketServer;

      public SocketDocumentRetreiver()
      {
         _documentSocketServer = new DocumentSocketServer();
      }

      public DocumentInfo GetDocument(ApplicationInfo application)
      {
         return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
      }
   }
}
