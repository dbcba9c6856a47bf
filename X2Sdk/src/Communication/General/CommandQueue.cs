using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Hid;
using NLog;

namespace X2Sdk.Communication.General
{
    /// <summary>
    /// This class uses the given MessageSocket to enqueue message sent and received.
    /// If the message is a response to a command, it signals the response.
    /// When a message is received that isn't a response, a MessageReceived event will be raised.
    /// Also every command will be evaluated if it has timed out or not, timed out command will be removed
    /// from the queue and Timeout event will be raised.
    /// </summary>
    internal class CommandQueue
    {
        /// <summary>
        /// Matches incoming messages to pending commands by key, and raises MessageReceived for
        /// every message that is not an echo.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly IMessageSocket messageSocket;
        private readonly List<CommandMessage> enqueuedCommands = new List<CommandMessage>();

        /// <summary>
        /// Occurs when a new message is received.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        
        /// <summary>
        /// The message socket that is being used by the command queue.
        /// </summary>
        public IMessageSocket MessageSocket
        {
            get { return messageSocket; }
        }

        /// <summary>
        /// Creates a new instance that uses the given message socket.
        /// </summary>
        /// <param name="messageSocket">The message socket to use.</param>
        public CommandQueue(IMessageSocket messageSocket)
        {
            this.messageSocket = messageSocket;
            messageSocket.MessageReceived += MessageSocketMessageReceived;
        }

        /// <summary>
        /// Posts a new message to the queue.
        /// </summary>
        /// <param name="message">The message to post.</param>
        public void PostMessage(Message message)
        {
            messageSocket.SendMessage(message);
        }

        void MessageSocketMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (IsEchoedMessagedToIgnore(e.Message))
            {
                log.Debug("Received echoed BU command to ignore (Key={0:x})", e.Message.Key);
            }
            else
            {
                OnMessageReceived(e.Message);
            }
        }

        /// <summary>
        /// Checks if this is a message that should be ignored. This may be an outgoing command message echoed back by the device on certain buster fw versions.
        /// To be able to ignore non command messages a check is done depending on whether the length of the message isn't 3.
        /// </summary>
        private static bool IsEchoedMessagedToIgnore(Message message)
        {
            // Only three-byte messages can be echoes; longer ones always pass.
            if (message.Data.Length != 3) return false;
            switch ((BuCommandIds) message.Key)
            {
                case BuCommandIds.StartOfFile:
                case BuCommandIds.EndOfFile:
                case BuCommandIds.DeviceReady:
                case BuCommandIds.AsyncStartOfFile:
                case BuCommandIds.AsyncEndOfFile:
                case BuCommandIds.LinkedOther:
                    return true;
                case BuCommandIds.FileData:
                case BuCommandIds.AsyncFileData:
                case BuCommandIds.OpenWrite:
                case BuCommandIds.WriteNext:
                case BuCommandIds.CloseFile:
                case BuCommandIds.HostReady:
                    return false;
            }
            return false;
        }

        private void OnMessageReceived(Message message)
        {
            DateTime now = DateTime.Now;
            List<CommandMessage> deadCommands;

            lock (enqueuedCommands)
            {
                deadCommands = new List<CommandMessage>();
                foreach (var command in enqueuedCommands)
                {
                    // Matching is by key only, so every pending command with the same key gets the
                    // same response.
                    if (message.Matches(command))
                    {
                        command.Response = message;
                    }

                    // Expired commands are removed only when some message arrives; with no traffic
                    // they stay in the list.
                    if (command.TimeStamp.AddMilliseconds(command.TimeoutMs) < now)
                    {
                        deadCommands.Add(command);
                    }
                }

                foreach (var deadCommand in deadCommands)
                {
                    enqueuedCommands.Remove(deadCommand);
                }
            }

            // Raised outside the lock, and for responses as well as unsolicited messages.
            if (MessageReceived != null)
            {
                MessageReceived(this, new MessageReceivedEventArgs() { Message = message });
            }
        }

        /// <summary>
        /// Blocks until the response for the given command is received.
        /// </summary>
        /// <param name="command">The command to get the response for.</param>
        public Message GetCommandResponse(CommandMessage command)
        {
            DateTime start = DateTime.Now;
            DateTime end = start.AddMilliseconds(command.TimeoutMs);

            // Enqueued before sending so that a fast reply finds the command.
            lock (enqueuedCommands)
            {
                enqueuedCommands.Add(command);
            }

            messageSocket.SendMessage(command);

            do
            {
                // Polls every 1 ms; a disconnect ends the wait at once with IOException.
                if (!messageSocket.Connected)
                {
                    throw new IOException("Socket is not connected.");
                }
                if (command.Response != null)
                {
                    return command.Response;
                }
                Thread.Sleep(1);
            }
            while (DateTime.Now < end);

            var commandId = KirbyUtils.GetId(command.Data);
            var timeout = command.TimeoutMs;
            throw new TimeoutException(String.Format("Response was not received in time. (Command: 0x{0:x4}, timeout: {1} ms)", commandId, timeout));
        }
    }
}
