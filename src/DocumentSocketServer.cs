using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.IO;
using System.Collections.Generic;
using WebSocketSharp.Server;
using WebSocketSharp;
using Newtonsoft.Json;

namespace Plugins.Socket
{
    public class DocumentSocketServer
    {
        private WebSocketServer _server;
        /// <summary>
        /// Written by DocumentExtension.OnMessage and read by GetDocumentMessage; each new server
        /// instance replaces both caches.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }
        /// <summary>
        /// Maps lowercased tracked process names to the name a client reports, so "Google Chrome"
        /// is looked up as "chrome".
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
        {
            ["google chrome"] = "chrome",
            ["vivaldi"] = "chrome",
            ["chromium-browser"] = "chrome",
        };
        /// <summary>
        /// SubscribeServer tries this port, then each next one up to 42879.
        /// </summary>
        private int _startPort = 42870;

        public DocumentSocketServer()
        {
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(10));
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, TimeSpan.FromMinutes(10));

            // Every five minutes this retries binding, which matters only if all ten ports failed,
            // because SubscribeServer returns at once while a server exists.
            var timer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 5 * 60 * 1000
            };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            SubscribeServer();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var message = GetDocumentMessage(processName, processId);
            if (message == null)
                return null;

            return GetDocument(message);
        }

        /// <summary>
        /// A name or group sent by the client is used as is; otherwise it is derived from Document.
        /// A null name makes the whole result null.
        /// </summary>
        private static DocumentInfo GetDocument(BrowserMessage message)
        {
            // convert legacy to new manictime format
            if (message.DocumentType == null)
                return GetLegacyDocument(message);

            var documentType = message.DocumentType;

            var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
            if (documentName == null)
                return null;

            var documentGroup = message.DocumentGroup ?? GetDocumentGroup(documentName, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroup,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = message.Title,
            };
        }

        /// <summary>
        /// A message without DocumentType has its Url used as a website document; the recursive
        /// call then sees a non-null DocumentType and takes the normal path.
        /// </summary>
        private static DocumentInfo GetLegacyDocument(BrowserMessage message)
        {
            message.Document = message.Url;
            message.DocumentType = "ManicTime/WebSites";

            return GetDocument(message);
        }

        private static string GetDocumentName(string document, string documentType)
        {
            if (documentType == "ManicTime/WebSites") //legacy
                return UrlHelper.ExtractUrl(document)?.ToString();
            return document;
        }

        /// <summary>
        /// Receives the document name. A website gets its URL host, a file its Path.GetFileName, so
        /// "C:\docs\a.txt" gives "a.txt", and any other type reuses the name.
        /// </summary>
        private static string GetDocumentGroup(string document, string documentType)
        {
            switch (documentType)
            {
                case "ManicTime/WebSites":
                    var url = UrlHelper.ExtractUrl(document);
                    return url?.Host;
                case "ManicTime/Files":
                    return Path.GetFileName(document);
            }

            return document;
        }

        /// <summary>
        /// False both when no message is cached and when the message leaves IsPrivate unset.
        /// </summary>
        public static bool IsPrivate(string processName, int? processId)
        {
            var message = GetDocumentMessage(processName, processId);
            if (message != null)
                return message.IsPrivate.HasValue ? message.IsPrivate.Value : false;

            return false;
        }

        private static BrowserMessage GetDocumentMessage(string processName, int? processId)
        {
            var message = DocumentCacheById.GetValueOrDefault(processId);

            // The name is lowercased, mapped through _mapProcessNames if listed, and lowercased
            // again to match the keys OnMessage stores.
            message ??= DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower()) ?? processName).ToLower());

            return message;
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SubscribeServer();
        }

        private void SubscribeServer()
        {
            if (_server != null)
                return;

            // The first port that starts is kept and the loop stops; a failure is logged and
            // _server reset to null so a later retry can run.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    _server = new WebSocketServer($"ws://127.0.0.1:{_startPort + i}");

                    _server.Log.Level = WebSocketSharp.LogLevel.Error;
                    _server.Log.Output = (data, s) =>
                    {
                        ApplicationLog.WriteError(new Exception(data.ToString()));
                    };

                    _server.AddWebSocketService<DocumentExtension>("/manictime-document");
                    _server.Start();
                    ApplicationLog.WriteInfo($"Socket plugin: listening:{_startPort + i}");
                    break;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    _server = null;
                    continue;
                }
            }
        }
    }

    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;
            // a web page's socket carries the page's origin; browser extensions send their own, editors none
            OriginValidator = origin => origin == null || origin.Contains("-extension://");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // A message with a process id goes only to the id cache; otherwise it goes to the name
            // cache under its lowercased name.
            if (message.ProcessId == null)
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            else
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
        }
    }
}
