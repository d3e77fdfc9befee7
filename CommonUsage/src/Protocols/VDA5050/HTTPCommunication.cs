/*
 * Carries VDA5050 messages over plain HTTP. Outgoing messages are serialized to JSON with
 * Newtonsoft.Json and posted to a URL built from the stored host and port, with the topic as the
 * path. Delivery failures are only printed to the console. Orders and instant actions come in
 * through handlers registered on PicoHttpServer. Each handler parses the posted text and passes
 * the result to the caller's callback, so the setup methods must run before anything is posted to
 * those paths.
 */
using CommonUsage.Protocols.VDA5050;
using CommonUsage.Protocols.VDA5050.Messages;
using FundamentalLib;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CommonUsage.Protocols.VDA5050
{
    public class HTTPCommunication : IVDACommunicationProtocol
    {
        private readonly string _host;
        private readonly int _port;

        public HTTPCommunication(string host, int port)
        {
            _host = host;
            _port = port;
        }

        // Publish connection status
        public async Task PublishConnectionStatus(string status)
        {
            // Header id and serial number are fixed literals, so every status message carries the
            // same values and only the state and timestamp change.
            var connectionMessage = new connectionMessage
            {
                serialNumber = "test-01",
                headerId = 1,
                timestamp = DateTime.Now,
                connectionState = status
            };

            await SendMessageAsync(connectionMessage, "vda5050/connection");
        }

        // Set up listener to receive orders
        public void SetupOrderListener(Action<orderMessage> orderReceived)
        {
            // The handler parses the request body into an orderMessage and answers with an empty
            // string. A body that is not valid JSON makes DeserializeObject throw before the
            // callback runs.
            PicoHttpServer.AddPostTextHandler("/order", new { }, (_, str) =>
            {
                var orderMessage = JsonConvert.DeserializeObject<orderMessage>(str);
                orderReceived(orderMessage);
                return "";
            });
        }

        public void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived)
        {
            // Same pattern as the order handler, registered on the /instanceAction path.
            PicoHttpServer.AddPostTextHandler("/instanceAction", new { }, (_, str) =>
            {
                var orderMessage = JsonConvert.DeserializeObject<instanceAction>(str);
                onInstanceActionReceived(orderMessage);
                return "";
            });
        }
        public void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived)
        {
            throw new NotImplementedException();
        }

        // Generic method to send a message over HTTP
        public async Task SendMessageAsync<T>(T message, string topic)
        {
            try
            {
                // The topic becomes the URL path, so "vda5050/connection" is posted to that path
                // under the configured host and port.
                string url = $"http://{_host}:{_port}/{topic}"; // RESTful approach for topic

                // A new HttpClient is created for each call and disposed when the call ends.
                using (HttpClient client = new HttpClient())
                {
                    var response = await client.PostAsync(url, new StringContent(
                        JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json"));

                    // Non-success status codes and exceptions are both printed and swallowed. The
                    // returned task therefore completes normally even when delivery fails.
                    if (!response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($" >> Sending Message: Failed to send message. Status Code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in sending message: {ex.Message}");
            }
        }

        public Task SendVisualizationMessageAsync<T>(T msg, string topic)
        {
            return Task.FromException(new NotImplementedException());
        }
        public void SetupTestListener(Action<string> testMsg)
        {
            throw new NotImplementedException();
        }

        public Task PublishFactSheet(factsheetMessage message)
        {
            return Task.FromException(new NotImplementedException());
        }
    }
}
