/*
 * Connects to an MQTT broker as a VDA5050 vehicle and moves JSON messages between the broker and
 * callers. The constructor starts two managed MQTTnet clients. The main client publishes
 * connection state, factsheets and general messages, and receives orders, instant actions and
 * car-field commands; the second carries visualization updates only. Each listener method
 * subscribes the main client to one fixed topic and adds a handler that ignores other topics to
 * the shared received-message event. Sends through the main client and received messages on those
 * topics are written through LogMessage into per-direction daily files under Logs, which are
 * rotated once they pass 10 MB.
 */
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050;
using CommonUsage.Protocols.VDA5050.Messages;
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050
{
    public class MQTTCommunication : IVDACommunicationProtocol
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Shared by every listener and publisher. It is assigned in InitializeClient during
        /// construction, so it is set once the constructor returns.
        /// </summary>
        private IManagedMqttClient _client;
        /// <summary>
        /// A separate client gives visualization traffic its own pending queue, apart from the
        /// protocol messages queued on the main client.
        /// </summary>
        private IManagedMqttClient _visualizationClient;

        // MQTT Topics only
        private readonly string _orderTopic = "vda5050/jallerelAGV/order";
        private readonly string _connectionTopic = "vda5050/jallerelAGV/connection";
        private readonly string _instanceAction = "vda5050/jallerelAGV/instantActions";
        private readonly string _factsheet = "vda5050/jallerelAGV/factsheet";
        /// <summary>
        /// Incoming topics are compared with these strings using ==, so they must match the broker
        /// topic exactly; no wildcard matching happens here.
        /// </summary>
        private readonly string _changeCarFields = "vda5050/jallerelAGV/changeCarFields";

        public MQTTCommunication(string host, int port)
        {
            _host = host;
            _port = port;
            // Both StartAsync calls are waited on synchronously, so construction blocks until each
            // managed client has started. An exception from starting surfaces from the
            // constructor.
            InitializeClient();
            InitializeVisualizationClient();
        }

        // Initialize MQTT Client
        private void InitializeClient()
        {
            // This message becomes the last-will payload. It is serialized once here, so its
            // timestamp is the time of configuration, not the time the connection is lost.
            var connectionMessage = new connectionMessage
            {
                headerId = 1,
                timestamp = DateTime.Now,
                version = "00", // version of the protocol [Major].[Minor].[Patch]
                manufacturer = "jallerel",
                serialNumber = "test-01",
                connectionState = "CONNECTIONBROKEN"
            };

            // If the client drops without a clean disconnect, the broker publishes the will,
            // retained, to the connection topic, so subscribers see CONNECTIONBROKEN. The client
            // ID is fixed; under MQTT rules, a second connection with the same ID makes the broker
            // close the first.
            var mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId("AGV-Client-jallerelAGV")
                .WithTcpServer(_host, _port)
                .WithWillTopic(_connectionTopic)
                .WithWillPayload(JsonConvert.SerializeObject(connectionMessage))  // Offline message
                .WithWillRetain(true)  // Retain offline status
                .Build();

            // At most 20 messages wait in the managed queue. When a 21st is enqueued, the oldest
            // queued message is discarded.
            var managedMqttClientOptions = new ManagedMqttClientOptionsBuilder()
                .WithClientOptions(mqttClientOptions)
                .WithMaxPendingMessages(20)
                .WithPendingMessagesOverflowStrategy(MQTTnet.Server.MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                .Build();
            var factory = new MqttClientFactory();
            _client = factory.CreateManagedMqttClient();
            _client.StartAsync(managedMqttClientOptions).GetAwaiter().GetResult();
            Console.WriteLine($" >> MQTT client initialized and connected to broker at {_host} - {_port}");
        }
        private void InitializeVisualizationClient()
        {
            // This client has no will message and uses a distinct client ID, so both clients can
            // be connected at once.
            var mqttClientOptions = new MqttClientOptionsBuilder()
                .WithClientId("AGV-Visualization")
                .WithTcpServer(_host, _port)
                .Build();

            // Queue limit of 10 with drop-oldest. SendVisualizationMessageAsync already stops
            // enqueuing at 5 pending, below this limit.
            var managedMqttClientOptions = new ManagedMqttClientOptionsBuilder()
                .WithClientOptions(mqttClientOptions)
                .WithMaxPendingMessages(10)
                .WithPendingMessagesOverflowStrategy(MQTTnet.Server.MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                .Build();

            var factory = new MqttClientFactory();
            _visualizationClient = factory.CreateManagedMqttClient();
            _visualizationClient.StartAsync(managedMqttClientOptions).GetAwaiter().GetResult();
            Console.WriteLine("MQTT Visualization client initialized.");
        }
        /// <summary>
        /// Subscribes at QoS 0 (at most once). The raw UTF-8 text goes to the callback without
        /// being parsed as JSON.
        /// </summary>
        public void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived)
        {
            Console.WriteLine("Subscribed to the topic: " + _changeCarFields); // Log to confirm subscription
            _client.SubscribeAsync(_changeCarFields, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();
            // Every listener adds a handler to this same event, so each incoming message runs all
            // handlers and each handler filters by topic. Calling a setup method twice adds a
            // second handler, and the callback then runs twice per message.
            _client.ApplicationMessageReceivedAsync += async (e) =>
            {
                if (e.ApplicationMessage.Topic == _changeCarFields)
                {
                    // The payload is copied to an array. The segment covers that whole array from
                    // offset 0, so every byte is decoded as UTF-8.
                    var payload = new ArraySegment<byte>(e.ApplicationMessage.Payload.ToArray());
                    string message = Encoding.UTF8.GetString(payload.Array, payload.Offset, payload.Count);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, message);
                    Console.WriteLine($"Change car field: {message}");

                    onChangeCarFieldsReceived(message);
                    
                }
                // The handler's work is synchronous; this await only satisfies the async delegate
                // type.
                await Task.CompletedTask;
            };
        }

        public void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived)
        {
            Console.WriteLine("Subscribed to the topic: " + _instanceAction); // Log to confirm subscription
            // QoS 0 gives at-most-once delivery, so the broker does not retry an instant action
            // that fails to arrive.
            _client.SubscribeAsync(_instanceAction, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();
            _client.ApplicationMessageReceivedAsync += async (e) =>
            {
                if (e.ApplicationMessage.Topic == _instanceAction)
                {
                    var payload = new ArraySegment<byte>(e.ApplicationMessage.Payload.ToArray());
                    string message = Encoding.UTF8.GetString(payload.Array, payload.Offset, payload.Count);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, message);

                    // A payload that is not valid JSON for instanceAction throws here, before the
                    // callback runs.
                    var orderMessage = JsonConvert.DeserializeObject<instanceAction>(message);
                    Console.WriteLine($"Received instance action: Header ID = {orderMessage.headerId}, Timestamp = {orderMessage.timestamp}");

                    // Precondition: the JSON must contain actions. A missing list deserializes as
                    // null, and this loop then throws before the callback is reached.
                    foreach (var action in orderMessage.actions)
                    {
                        Console.WriteLine($"Action ID: {action.actionId}, Type: {action.actionType}");
                    }
                    // The callback gets the whole deserialized message; its timestamp is still the
                    // original string.
                    onInstanceActionReceived(orderMessage);
                }
                await Task.CompletedTask;
            };
        }


        // Publish connection status (online/offline)
        public async Task PublishConnectionStatus(string status)
        {
            // Uses the same header fields as the will message, with the requested state and the
            // current local time.
            var connectionMessage = new connectionMessage
            {
                headerId = 1,
                timestamp = DateTime.Now,
                version = "00", // version of the protocol [Major].[Minor].[Patch]
                manufacturer = "jallerel",
                serialNumber = "test-01",
                connectionState = status
            };

            string payload = JsonConvert.SerializeObject(connectionMessage);

            // QoS 1 with retain: the broker keeps this as the topic's last value, replacing the
            // retained will or an earlier status. Later subscribers therefore get the current
            // state at once.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(_connectionTopic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(true)
                .Build();

            // EnqueueAsync hands the message to the managed queue, which publishes it when
            // connected. Logging follows enqueueing, not delivery.
            await _client.EnqueueAsync(message);
            LogMessage("SEND-" + _connectionTopic, _connectionTopic, payload);
        }

        public async Task PublishFactSheet(factsheetMessage message)
        {
            // The factsheet goes out at QoS 0 without retain, so only clients subscribed at that
            // moment receive it.
            var payload = JsonConvert.SerializeObject(message);
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic(_factsheet)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            await _client.EnqueueAsync(applicationMessage);
            LogMessage("SEND-" + _factsheet, _factsheet, payload);
        }

        // Setup order listener (receive orders)
        public void SetupOrderListener(Action<orderMessage> orderReceived)
        {
            // Blocks until the subscribe call returns, then attaches the order handler to the
            // shared event.
            _client.SubscribeAsync(_orderTopic, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce).GetAwaiter().GetResult();
            _client.ApplicationMessageReceivedAsync += async (e) =>
            {
                if (e.ApplicationMessage.Topic == _orderTopic)
                {
                    var payload = new ArraySegment<byte>(e.ApplicationMessage.Payload.ToArray());
                    string message = Encoding.UTF8.GetString(payload.Array, payload.Offset, payload.Count);

                    LogMessage("RECEIVE-" + e.ApplicationMessage.Topic, e.ApplicationMessage.Topic, message);

                    // The deserialized order is passed on as is; header, nodes and edges are not
                    // checked here.
                    var orderMessage = JsonConvert.DeserializeObject<orderMessage>(message);
                    orderReceived(orderMessage);
                }
                await Task.CompletedTask;
            };
        }

        // Save order message to file
        private void SaveOrderToFile(string orderJson)
        {
            try
            {
                File.AppendAllText("orders_log.txt", $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} - {orderJson}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to save order to file: {ex.Message}");
            }
        }

        // Send message over MQTT
        public async Task SendMessageAsync<T>(T message, string topic)
        {
            // Serializes any object with default Newtonsoft settings and publishes it at QoS 0 on
            // the caller's topic through the main client.
            var payload = JsonConvert.SerializeObject(message);
            var appMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            await _client.EnqueueAsync(appMessage);
            // Messages on the visualization topic are still sent but are not written to the log
            // files.
            if (topic != "vda5050/jallerelAGV/visualization")
            {
                LogMessage("SEND-" + topic, topic, payload);
            }
        }
        public async Task SendVisualizationMessageAsync<T>(T message, string topic)
        {
            // Returns without sending if no visualization client exists.
            if (_visualizationClient == null) return;

            var payload = JsonConvert.SerializeObject(message);
            var appMessage = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .Build();

            // Throttles by queue depth. With 4 pending, the update is enqueued; with 5 or more, it
            // is dropped and a notice is printed, so old positions do not pile up.
            if (_visualizationClient.PendingApplicationMessagesCount < 5)
            {
                await _visualizationClient.EnqueueAsync(appMessage);
            }
            else
            {
                Console.WriteLine("Skipping visualization update to avoid MQTT congestion.");
            }
        }

        /// <summary>
        /// Appends one entry per call to Logs/&lt;direction&gt;-&lt;yyyy-MM-dd&gt;.log and creates
        /// the folder if it is missing. It is public, so code outside the class can log the same
        /// way.
        /// </summary>
        public void LogMessage(string direction, string topic, string payload)
        {
            string formattedJson = payload;

            string logDirectory = "Logs";
            // Topics contain slashes, which a path would treat as folders. For example,
            // "SEND-a/b/order" becomes "SEND-a_b_order", giving the file
            // SEND-a_b_order-<date>.log.
            direction = direction.Replace("/", "_");
            string logFilePath = Path.Combine(logDirectory, $"{direction}" + $"-{DateTime.Now:yyyy-MM-dd}.log");

            // Ensure the logs directory exists
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            // Prettify the payload JSON
            try
            {
                // Valid JSON is parsed and re-serialized with indentation. Text that is not JSON
                // throws JsonReaderException and is logged as received.
                formattedJson = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(payload), Formatting.Indented);
            }
            catch (JsonReaderException)
            {
                formattedJson = payload; // Keep payload unchanged if it's not a valid JSON
            }

            // Create the log entry
            string logMessage = $"[{DateTime.Now:HH:mm:ss}] [{direction}] Topic: {topic}, Payload:\n{formattedJson}\n";

            // Check if log file exceeds 10MB and rotate if necessary
            RotateLogFile(logFilePath, logDirectory);

            // Write log to file
            try
            {
                // A write failure is printed and not rethrown, so it does not reach the sending or
                // receiving code.
                File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error writing to log file: {ex.Message}");
            }
        }

        /// <summary>
        /// Rotates the log file if it exceeds the maximum size (10MB).
        /// Moves it to a file named with a timestamp.
        /// </summary>
        private void RotateLogFile(string logFilePath, string logDirectory)
        {
            // The size is read from disk on every call, and a file that does not exist yet is
            // skipped.
            FileInfo fileInfo = new FileInfo(logFilePath);

            // 10 * 1024 * 1024 is 10485760 bytes; the file must be strictly larger to be moved.
            if (fileInfo.Exists && fileInfo.Length > 10 * 1024 * 1024) // 10MB
            {
                // The rotated name holds only a timestamp to the second, not the direction. If two
                // directions rotate in the same second, the second Move throws, the error is
                // printed, and writing continues into the current file.
                string rotatedLogPath = Path.Combine(logDirectory, $"log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");

                try
                {
                    File.Move(logFilePath, rotatedLogPath);
                    Console.WriteLine($"Log file rotated: {rotatedLogPath}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error rotating log file: {ex.Message}");
                }
            }
        }

    }
}
