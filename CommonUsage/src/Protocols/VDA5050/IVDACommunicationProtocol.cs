using System;
using System.Threading.Tasks;
using CommonUsage.Protocols.VDA5050.Messages;

namespace CommonUsage.Protocols.VDA5050
{
    /// <summary>
    /// A VDA5050 link to the master control, made by CommunicationProtocolFactory over MQTT or
    /// HTTP.
    /// </summary>
    public interface IVDACommunicationProtocol
    {
        Task PublishConnectionStatus(string status);
        Task PublishFactSheet(factsheetMessage message);
        void SetupOrderListener(Action<orderMessage> orderReceived);
        void SetUpInstanActionListener(Action<instanceAction> onInstanceActionReceived);
        void SetUpImmediateCommandListener(Action<string> onChangeCarFieldsReceived);
        Task SendMessageAsync<T>(T message, string topic);
        Task SendVisualizationMessageAsync<T>(T message, string topic);
    }
}
