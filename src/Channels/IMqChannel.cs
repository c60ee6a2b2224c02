using System;
using System.Threading.Tasks;

namespace DRAVEVIA.CIU.Channels
{
    public interface IMqClientChannelHandler
    {
        void ChannelActive();

        void ChannelInactive();

        void ChannelReceive(string transId, byte[] message);

        void ChannelReceive(string transId, string message);

        /// <summary>
        /// Returns true when the exception was handled; a Publish whose failure is not handled rethrows it.
        /// </summary>
        bool ChannelException(Exception exception);
    }

    public interface IMqChannel
    {
        void Initialize();

        Task ConnectAsync();

        Task DisconnectAsync();

        void FrameMove();

        void Publish(string transId, byte[] message);

        bool IsConnected();
    }
}
