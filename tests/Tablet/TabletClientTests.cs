using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PDFSigningApp.Classes.WebSocket;
using PDFSigningApp.Interfaces;
using PDFSigningApp.Classes;
using TabletApp;
using Xunit;

namespace RealEstatePOS.Tests.Tablet
{
    /// <summary>
    /// The tablet client classes against the tablet stand-in on 127.0.0.1. Calls and
    /// events that carry WPF images (page pictures, the signature image) run on Windows only.
    /// </summary>
    public class TabletClientTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly int _port = LocalServers.FreePort();
        private readonly TabletAppStub _tablet;
        private readonly TabletClient _client;
        private readonly Task _connection;
        /// <summary>
        /// Continuations run asynchronously, so test code resumed by TrySetResult does not run
        /// inline on the thread raising the client event.
        /// </summary>
        private readonly TaskCompletionSource<bool> _opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _authenticated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public TabletClientTests()
        {
            _tablet = new TabletAppStub(_port);
            _client = new TabletClient("127.0.0.1", _port.ToString());
            _client.Opened_ClientConnection += () => _opened.TrySetResult(true);
            // TrySetResult ignores later calls, so a repeated Login status cannot throw inside the
            // event handler.
            _client.OnStatus += status => { if (status == WSResponseStatus.Login) _authenticated.TrySetResult(true); };
            _connection = _client.Connect();
            // Only the open is awaited here; tests that need authentication await _authenticated
            // themselves.
            Assert.True(_opened.Task.Wait(Wait));
        }

        /// <summary>Closes the connection and waits until it has closed before the stand-in stops.</summary>
        public void Dispose()
        {
            _client.Disconnect();
            _connection.Wait(Wait);
            _tablet.Stop();
        }

        private static async Task<T> Within<T>(TaskCompletionSource<T> source)
        {
            // WhenAny yields whichever task finishes first, so a delay winning fails the
            // assertion; after it passes, Result is already complete and does not block.
            Assert.Same(source.Task, await Task.WhenAny(source.Task, Task.Delay(Wait)));
            return source.Task.Result;
        }

        [Fact]
        public async Task The_connection_opens_authenticates_messages_reach_the_tablet_and_its_answers_come_back_as_events()
        {
            // Nothing is sent until the Login status has arrived.
            await Within(_authenticated);
            var id = Guid.NewGuid();
            var shown = new TaskCompletionSource<WSResponseStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            var width = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
            var typed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _client.OnStatus += status => { if (status == WSResponseStatus.CLIENT_DOC_SHOWN) shown.TrySetResult(status); };
            _client.IClientSig_OnGetWidth += value => width.TrySetResult(value);
            _client.IClientText_OKButtonClicked += text => typed.TrySetResult(text);

            _client.AddSigPlaceholder(id, 10, 20, 200, 80);
            ((IClientDoc)_client).SetText(id, "Dana");

            var deadline = DateTime.Now + Wait;
            // Polls every 20 ms until two non-challenge messages have arrived or the deadline
            // passes; on timeout, the indexing below fails the test.
            while (_tablet.Received.Count(m => (string)m["Type"] != "AUTH_CHALLENGE") < 2 && DateTime.Now < deadline)
                await Task.Delay(20);
            var messages = _tablet.Received.Where(m => (string)m["Type"] != "AUTH_CHALLENGE").ToList();
            Assert.Equal("ADD_SIG_PLACEHOLDER", (string)messages[0]["Type"]);
            Assert.Equal(id, (Guid)messages[0]["Data"]["ID"]);
            // Packing the four doubles into tuples checks the whole rectangle in one assertion.
            Assert.Equal((10.0, 20.0, 200.0, 80.0), ((double)messages[0]["Data"]["Left"], (double)messages[0]["Data"]["Top"], (double)messages[0]["Data"]["Width"], (double)messages[0]["Data"]["Height"]));
            Assert.Equal(("SET_TEXT_VALUE", "Dana"), ((string)messages[1]["Type"], (string)messages[1]["Data"]["Text"]));

            _client.Show();
            _client.GetWidthAsync();
            _client.Show("Dana");

            await Within(shown);
            Assert.Equal(800, await Within(width));
            Assert.Equal(TabletAppStub.TypedText, await Within(typed));
        }

        [Fact]
        public async Task A_picture_comes_back_through_the_camera()
        {
            var picture = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _client.IClientCamera_OnPictureTaken += bytes => picture.TrySetResult(bytes);

            _client.OpenCamera();
            _client.TakePicture(25);

            var bitmap = SkiaSharp.SKBitmap.Decode(await Within(picture));
            Assert.Equal((160, 120), (bitmap.Width, bitmap.Height));
        }

        [Fact]
        public async Task Closing_the_connection_raises_closed()
        {
            var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _client.Closed_ClientConnection += () => closed.TrySetResult(true);

            // Dispose calls Disconnect again after this test.
            _client.Disconnect();

            await Within(closed);
        }

        [Fact]
        public async Task With_nobody_listening_the_connection_closes_with_a_status_and_does_not_hang()
        {
            // No server is started on this port, so the connection attempt is refused.
            var client = new TabletClient("127.0.0.1", LocalServers.FreePort().ToString());
            var closed = new TaskCompletionSource<WSResponseStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool opened = false;
            client.Opened_ClientConnection += () => opened = true;
            client.OnStatus += status => closed.TrySetResult(status);

            var connection = client.Connect();

            // The first status raised must be CLIENT_DOC_HIDDEN, and the Connect task itself must
            // also finish within the wait.
            Assert.Equal(WSResponseStatus.CLIENT_DOC_HIDDEN, await Within(closed));
            Assert.Same(connection, await Task.WhenAny(connection, Task.Delay(Wait)));
            Assert.False(opened);
            // The test fails if Show throws on a client whose connection never opened.
            client.Show();
        }
    }
}
