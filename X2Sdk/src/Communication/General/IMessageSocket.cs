using System;
using HidLib;

namespace X2Sdk.Communication.General
{
    /// <summary>
    /// Sends messages to a link device and raises the messages received from it.
    /// </summary>
    internal interface IMessageSocket
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        event EventHandler<SocketExceptionEventArgs> SocketException;

        bool Connected { get; }

        ILinkDevice LinkDevice { get; }

        void SendMessage(Message message);

        void Disconnect();
    }
}
