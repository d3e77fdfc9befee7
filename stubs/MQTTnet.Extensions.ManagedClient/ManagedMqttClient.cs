// Stands in for the MQTTnet.Extensions.ManagedClient package of MQTTnet 4, which is not served for
// MQTTnet 5: the managed-client members the code calls, handing on to MQTTnet 5's IMqttClient. A
// background loop connects, reconnects after a drop, subscribes again and publishes a bounded queue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions;
        public int MaxPendingMessages = int.MaxValue;
        public MqttPendingMessagesOverflowStrategy PendingMessagesOverflowStrategy = MqttPendingMessagesOverflowStrategy.DropNewMessage;
        public TimeSpan AutoReconnectDelay = TimeSpan.FromSeconds(1);
    }

    public class ManagedMqttClientOptionsBuilder
    {
        private readonly ManagedMqttClientOptions _options = new();

        public ManagedMqttClientOptionsBuilder WithClientOptions(MqttClientOptions options)
        {
            _options.ClientOptions = options;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithMaxPendingMessages(int max)
        {
            _options.MaxPendingMessages = max;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithPendingMessagesOverflowStrategy(MqttPendingMessagesOverflowStrategy strategy)
        {
            _options.PendingMessagesOverflowStrategy = strategy;
            return this;
        }

        public ManagedMqttClientOptions Build() => _options;
    }

    public interface IManagedMqttClient
    {
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        int PendingApplicationMessagesCount { get; }
        Task StartAsync(ManagedMqttClientOptions options);
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel);
        Task EnqueueAsync(MqttApplicationMessage message);
    }

    public static class ManagedMqttClientExtensions
    {
        public static IManagedMqttClient CreateManagedMqttClient(this MqttClientFactory factory) =>
            new ManagedMqttClient(factory.CreateMqttClient());
    }

    public class ManagedMqttClient : IManagedMqttClient
    {
        private readonly IMqttClient _client;
        private readonly LinkedList<MqttApplicationMessage> _pending = new();
        private readonly Dictionary<string, MqttQualityOfServiceLevel> _subscriptions = new();
        private readonly SemaphoreSlim _wake = new(0);
        private ManagedMqttClientOptions _options;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public ManagedMqttClient(IMqttClient client)
        {
            _client = client;
            _client.ApplicationMessageReceivedAsync += e => ApplicationMessageReceivedAsync?.Invoke(e) ?? Task.CompletedTask;
        }

        public int PendingApplicationMessagesCount
        {
            get { lock (_pending) return _pending.Count; }
        }

        /// <summary>Returns at once; the connection is made in the background.</summary>
        public Task StartAsync(ManagedMqttClientOptions options)
        {
            _options = options;
            Task.Run(RunAsync);
            return Task.CompletedTask;
        }

        /// <summary>Kept for every later connection, and sent at once when connected.</summary>
        public async Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            lock (_subscriptions) _subscriptions[topic] = qualityOfServiceLevel;
            if (_client.IsConnected)
                await _client.SubscribeAsync(topic, qualityOfServiceLevel);
        }

        /// <summary>
        /// Queues the message for the background loop. A full queue drops its oldest message or
        /// the new one, as the options say.
        /// </summary>
        public Task EnqueueAsync(MqttApplicationMessage message)
        {
            lock (_pending)
            {
                if (_pending.Count >= _options.MaxPendingMessages)
                {
                    if (_options.PendingMessagesOverflowStrategy != MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage)
                        return Task.CompletedTask;
                    _pending.RemoveFirst();
                }
                _pending.AddLast(message);
            }
            _wake.Release();
            return Task.CompletedTask;
        }

        private async Task RunAsync()
        {
            bool connectedBefore = false;
            while (true)
            {
                try
                {
                    if (!_client.IsConnected)
                    {
                        // After a drop the link waits before it comes back, as the broker needs
                        // that time to end the old session and publish its last will.
                        if (connectedBefore) await Task.Delay(_options.AutoReconnectDelay);
                        await _client.ConnectAsync(_options.ClientOptions);
                        connectedBefore = true;
                        KeyValuePair<string, MqttQualityOfServiceLevel>[] subscriptions;
                        lock (_subscriptions) subscriptions = _subscriptions.ToArray();
                        foreach (var s in subscriptions)
                            await _client.SubscribeAsync(s.Key, s.Value);
                    }
                    MqttApplicationMessage next;
                    lock (_pending) next = _pending.First?.Value;
                    if (next == null)
                    {
                        await _wake.WaitAsync(_options.AutoReconnectDelay);
                        continue;
                    }
                    await _client.PublishAsync(next);
                    lock (_pending) _pending.Remove(next);
                }
                catch (Exception)
                {
                    await Task.Delay(_options.AutoReconnectDelay);
                }
            }
        }
    }
}
