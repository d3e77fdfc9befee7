using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050;
using CommonUsage.Protocols.VDA5050.Messages;
using FundamentalLib;
using MQTTnet;
using MQTTnet.Server;
using Xunit;

namespace Tests
{
    public class VDA5050Tests
    {
        const string Prefix = "vda5050/jallerelAGV/";
        /// <summary>
        /// Inside this class Wait is this 10 s timeout, used for every blocking take.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port; the listener is stopped so a broker or
        /// listener in the test can take that port.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static async Task<MqttServer> StartBroker(int port)
        {
            // The broker listens on loopback only.
            var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
            await server.StartAsync();
            return server;
        }

        /// <summary>A client of the test's own that collects what is published under vda5050/.</summary>
        static async Task<(IMqttClient, BlockingCollection<(string topic, string payload)>)> Subscribe(int port)
        {
            var received = new BlockingCollection<(string, string)>();
            var client = new MqttClientFactory().CreateMqttClient();
            client.ApplicationMessageReceivedAsync += e =>
            {
                received.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return Task.CompletedTask;
            };
            await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
            // The # wildcard takes every topic under vda5050/.
            await client.SubscribeAsync("vda5050/#");
            return (client, received);
        }

        /// <summary>
        /// Messages on other topics are taken and dropped, so calls must ask for topics in the
        /// order they are published; each take waits up to 10 s, and a miss throws with the topic's
        /// name.
        /// </summary>
        static string Next(BlockingCollection<(string topic, string payload)> received, string topic)
        {
            while (received.TryTake(out var m, Wait))
                if (m.topic == topic) return m.payload;
            throw new TimeoutException(topic);
        }

        [Fact]
        public async Task MqttPublishesStatusFactsheetAndStateAndReceivesOrdersAndActions()
        {
            int port = FreePort();
            using var broker = await StartBroker(port);
            var (master, received) = await Subscribe(port);
            var proto = CommunicationProtocolFactory.CreateProtocol("MQTT", "127.0.0.1", port);
            var orders = new BlockingCollection<orderMessage>();
            var actions = new BlockingCollection<instanceAction>();
            // Listeners are registered before anything is published, so no order or action is
            // missed.
            proto.SetupOrderListener(orders.Add);
            proto.SetUpInstanActionListener(actions.Add);

            await proto.PublishConnectionStatus("ONLINE");
            Assert.Contains("\"connectionState\":\"ONLINE\"", Next(received, Prefix + "connection"));
            await proto.PublishFactSheet(new factsheetMessage { serialNumber = "test-01" });
            Assert.Contains("\"serialNumber\":\"test-01\"", Next(received, Prefix + "factsheet"));
            await proto.SendMessageAsync(new stateMessage { orderId = "o1" }, Prefix + "state");
            Assert.Contains("\"orderId\":\"o1\"", Next(received, Prefix + "state"));

            await master.PublishStringAsync(Prefix + "order", "{\"orderId\":\"o7\",\"orderUpdateId\":2}");
            Assert.True(orders.TryTake(out var order, Wait));
            // orderUpdateId arrives as an unsigned number, so 2 is compared as 2u.
            Assert.Equal(("o7", 2u), (order.orderId, order.orderUpdateId));
            await master.PublishStringAsync(Prefix + "instantActions", "{\"headerId\":3,\"actions\":[{\"actionId\":\"a1\",\"actionType\":\"pick\"}]}");
            Assert.True(actions.TryTake(out var action, Wait));
            Assert.Equal("pick", action.actions[0].actionType);

        }

        [Fact]
        public void MqttLinkLeavesARetainedLastWill()
        {
            // A listener of the test's own reads the CONNECT packets the two clients send.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The protocol connects to this listener as if it were a broker; no reply is ever sent
            // back.
            CommunicationProtocolFactory.CreateProtocol("mqtt", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            for (int i = 0; i < 2; i++)
            {
                using var client = listener.AcceptTcpClient();
                var stream = client.GetStream();
                stream.ReadByte(); // CONNECT
                int length = 0;
                // The remaining length is read 7 bits per byte, low bits first, while the top bit
                // is set; bytes 0xC1 0x01 give 65 + 1 × 128 = 193.
                for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
                    length |= ((b = stream.ReadByte()) & 0x7F) << shift;
                var packet = new byte[length];
                stream.ReadExactly(packet);
                int at = 8; // protocol name "MQTT" and level
                // The packet opens with the 2-byte name length, the 4 name bytes and the level at
                // index 6, so the flags sit at index 7.
                byte flags = packet[at - 1];
                // Text reads a 2-byte big-endian length, then that many UTF-8 bytes, and leaves at
                // just past them.
                string Text() { int n = packet[at] << 8 | packet[at + 1]; at += 2 + n; return Encoding.UTF8.GetString(packet, at - n, n); }
                at += 2; // keep-alive
                // Properties skips a property block: a variable-length size, then that many bytes.
                int Properties() { int n = 0; for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7) n |= ((b = packet[at++]) & 0x7F) << shift; return at += n; }
                if (packet[6] == 5) Properties(); // MQTT 5 connect properties
                // The client id comes first in the payload; the other client's connection is
                // skipped.
                if (Text() != "AGV-Client-jallerelAGV") continue;
                if (packet[6] == 5) Properties(); // will properties
                // 0x04 is the will flag and 0x20 the will-retain flag; both must be set.
                Assert.Equal(0x24, flags & 0x24); // will, retained
                Assert.Equal(Prefix + "connection", Text());
                Assert.Contains("\"connectionState\":\"CONNECTIONBROKEN\"", Text());
                listener.Stop();
                return;
            }
            Assert.Fail("the protocol client never connected");
        }

        [Fact]
        public async Task MqttVisualizationIsDroppedPastFivePending()
        {
            int port = FreePort();
            // With no broker listening yet, the eight messages can only wait in the protocol's
            // pending queue.
            var proto = CommunicationProtocolFactory.CreateProtocol("mqtt", "127.0.0.1", port); // no broker yet
            for (int i = 0; i < 8; i++)
                await proto.SendVisualizationMessageAsync(new { n = i }, Prefix + "visualization");

            using var broker = await StartBroker(port);
            var (_, received) = await Subscribe(port);
            for (int i = 0; i < 5; i++)
                Assert.Equal($"{{\"n\":{i}}}", Next(received, Prefix + "visualization"));
            // Only 0 to 4 arrive, in order, and nothing more follows within 1.5 s: past five
            // pending, the newer messages are the ones dropped.
            Assert.False(received.TryTake(out _, TimeSpan.FromSeconds(1.5)));
        }

        [Fact]
        public async Task HttpPostsMessagesAndTakesOrdersOnPicoHttpServer()
        {
            int port = FreePort();
            using var master = new HttpListener();
            master.Prefixes.Add($"http://127.0.0.1:{port}/");
            master.Start();
            var proto = CommunicationProtocolFactory.CreateProtocol("http", "127.0.0.1", port);
            // The send is awaited only after the response is closed, since it cannot finish until
            // the master answers.
            var send = proto.SendMessageAsync(new stateMessage { orderId = "o1" }, "state");
            var context = await master.GetContextAsync();
            Assert.Equal(("POST", "/state"), (context.Request.HttpMethod, context.Request.Url.AbsolutePath));
            Assert.Contains("\"orderId\":\"o1\"", new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.Close();
            await send;

            // Orders come in through the Pico HTTP server, not through the master's address.
            int pico = Pico.Port;
            var orders = new BlockingCollection<orderMessage>();
            proto.SetupOrderListener(orders.Add);
            using var http = new HttpClient();
            var response = await http.PostAsync($"http://127.0.0.1:{pico}/order",
                new StringContent("{\"orderId\":\"o9\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(orders.TryTake(out var order, Wait));
            Assert.Equal("o9", order.orderId);
        }
    }
}
