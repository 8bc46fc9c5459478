/*
 * These tests start the plug-in once for the whole class through a shared fixture, which fills a
 * service registry and opens one WebSocket connection that plays the browser extension. Each test
 * sends JSON messages over that connection. It then asks the registered document retriever and
 * status provider about a process, as the host would, and compares the answer as one "type | name
 * | group | title; status" string. Send waits for a marker message sent after the real one, so a
 * test asks only once the plug-in has caught up.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Plugins.Socket.Tests
{
    // The plug-in as the host starts it, once a process, and one extension's connection to it.
    public class PluginFixture : IDisposable
    {
        /// <summary>
        /// The fixture's connection and the origin test both use this fixed loopback address.
        /// </summary>
        public static readonly Uri Address = new Uri("ws://127.0.0.1:42870/manictime-document");
        public ServiceRegistry Registry { get; } = new ServiceRegistry();
        public ClientWebSocket Extension { get; } = new ClientWebSocket();

        public PluginFixture()
        {
            // Connecting right after construction and blocking with Wait makes the fixture fail at
            // once if nothing accepts a connection at Address.
            new PluginRegistrator(Registry);
            Extension.ConnectAsync(Address, CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            // Dispose drops the shared connection without a close handshake.
            Extension.Dispose();
        }
    }

    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture _plugin;
        /// <summary>
        /// This is static because xUnit makes a new instance for each test. Incrementing it with
        /// Interlocked gives every Send its own marker, so a marker left from an earlier Send can't
        /// end the wait. For example, the third Send waits for "marker | 3 | 3 | ; Default".
        /// </summary>
        private static int _sent;

        public PluginTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        // Sends the message, then a marker on the same connection, and waits until the marker is handled.
        private void Send(string message)
        {
            var marker = Interlocked.Increment(ref _sent);
            // The marker is a document of a type other than files or web sites. As the Tasks case
            // shows, that gives it the document as both name and group, with an empty title.
            foreach (var json in new[] { message, $"{{\"ProcessName\":\"marker\",\"DocumentType\":\"marker\",\"Document\":\"{marker}\"}}" })
                _plugin.Extension.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            // If the marker never shows within 5 seconds, the loop just ends and the test's own
            // assertion fails instead.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (Ask(0, "marker") != $"marker | {marker} | {marker} | ; Default" && DateTime.UtcNow < until)
                Thread.Sleep(20);
        }

        // What the host gets for the active process: its document and its status.
        private string Ask(int processId, string processName)
        {
            var document = _plugin.Registry.Resolve<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
            var status = _plugin.Registry.Resolve<IApplicationStatusProvider>().GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, IntPtr.Zero);
            // A missing document reads "none". A null status interpolates as an empty string.
            return (document == null ? "none" : $"{document.DocumentType} | {document.DocumentName} | {document.DocumentGroupName} | {document.Title}") + $"; {status}";
        }

        [Fact]
        public void WebPagesCannotConnectButExtensionsCan()
        {
            using var page = new ClientWebSocket();
            using var extension = new ClientWebSocket();
            page.Options.SetRequestHeader("Origin", "https://example.com");
            extension.Options.SetRequestHeader("Origin", "chrome-extension://abcdef");

            // Wait wraps the refusal in an AggregateException, hence ThrowsAny rather than a
            // specific type.
            Assert.ThrowsAny<Exception>(() => page.ConnectAsync(PluginFixture.Address, CancellationToken.None).Wait());
            // No assertion is needed here, because a refused connection throws and fails the test.
            extension.ConnectAsync(PluginFixture.Address, CancellationToken.None).Wait();
        }

        [Fact]
        public void LegacyBrowserPageIsAWebSiteFoundUnderAMappedNameAndPrivate()
        {
            // This message uses the older shape, with Url and IsPrivate instead of DocumentType
            // and Document. It is sent as Chrome but asked for as Vivaldi, and the group comes out
            // as the URL's host.
            Send("{\"ProcessName\":\"Chrome\",\"Url\":\"https://example.com/page?q=1\",\"Title\":\"Example\",\"IsPrivate\":true}");

            Assert.Equal("ManicTime/WebSites | https://example.com/page?q=1 | example.com | Example; Private", Ask(1, "Vivaldi"));
        }

        [Fact]
        public void FileIsFoundByProcessIdAndGroupedByFileName()
        {
            // The names differ ("code" sent, "editor" asked), so only the process id can match.
            Send("{\"ProcessName\":\"code\",\"ProcessId\":4321,\"DocumentType\":\"ManicTime/Files\",\"Document\":\"/home/me/notes.txt\",\"Title\":\"notes\"}");

            Assert.Equal("ManicTime/Files | /home/me/notes.txt | notes.txt | notes; Default", Ask(4321, "editor"));
        }

        [Fact]
        public void GivenNameAndGroupAreKeptAndOtherTypesAreGroupedByTheDocument()
        {
            Send("{\"ProcessId\":5,\"DocumentType\":\"ManicTime/WebSites\",\"Document\":\"https://a.example/x\",\"DocumentName\":\"Name\",\"DocumentGroup\":\"Group\"}");
            Send("{\"ProcessId\":6,\"DocumentType\":\"Tasks\",\"Document\":\"Task 7\"}");

            Assert.Equal("ManicTime/WebSites | Name | Group | ; Default", Ask(5, "browser"));
            // A document with no title still answers, with an empty title field.
            Assert.Equal("Tasks | Task 7 | Task 7 | ; Default", Ask(6, "tasks"));
        }

        [Fact]
        public void MissingDocumentsGiveNoDocument()
        {
            Send("{\"ProcessId\":8,\"DocumentType\":\"Tasks\"}");
            Send("{\"ProcessName\":\"firefox\",\"Url\":\"not a url\"}");

            // Process 7 was never sent, 8 has a type but no Document, and 9 matches a browser
            // message whose Url doesn't parse. All three give no document and the Default status.
            Assert.Equal("none; Default", Ask(7, "notepad"));
            Assert.Equal("none; Default", Ask(8, "tasks"));
            Assert.Equal("none; Default", Ask(9, "firefox"));
        }
    }
}
