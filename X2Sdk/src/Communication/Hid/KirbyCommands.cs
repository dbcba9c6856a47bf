/*
 * Base for command sets: it frames a command id and serialized parameters into a message and sends
 * it through the CommandQueue. Synchronous sends wait for the response and turn a nonzero error
 * code into a KirbyResponseErrorException, with the code's name looked up in the enum type given
 * at construction. Asynchronous sends post the message and return at once.
 */
using System;
using System.IO;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Hid
{
    internal class KirbyCommands
    {
        private const byte errorCodeNoError = 0x00;

        protected readonly CommandQueue CommandQueue;
        private readonly Type errorCodesEnumType;

        public KirbyCommands(CommandQueue commandQueue, Type errorCodesEnumType)
        {
            CommandQueue = commandQueue;
            this.errorCodesEnumType = errorCodesEnumType;
        }

        /// <summary>
        /// Only for commands whose response carries a body; the new T parses the response after the
        /// error code has been checked.
        /// </summary>
        public T GetParameters<T>(ushort commandId, ICommandParameters commandParameters, long timeout)
            where T : ICommandParameters, new()
        {
            var responseMessage = GetResponseMessage(commandId, commandParameters, timeout);
            var resultParameters = new T();
            responseMessage.GetParameters(resultParameters);
            return resultParameters;
        }

        public void SendSyncedCommand(ushort commandId, ICommandParameters commandParameters, long timeout)
        {
            GetResponseMessage(commandId, commandParameters, timeout);
        }

        public void SendAsyncCommand(ushort commandId, ICommandParameters commandParameters)
        {
            // A timeout of 0 is passed because nothing waits for a response to a posted message.
            var commandMessage = CreateCommandMessage(commandId, commandParameters, 0);
            CommandQueue.PostMessage(commandMessage);
        }

        private KirbyResponseMessage GetResponseMessage(ushort commandId, ICommandParameters commandParameters,
                                                        long timeout)
        {
            var commandMessage = CreateCommandMessage(commandId, commandParameters, timeout);
            // Blocks in the queue until the response arrives or the timeout runs out.
            Message response = CommandQueue.GetCommandResponse(commandMessage);

            var responseMessage = new KirbyResponseMessage(response);
            // Zero means success; any other code throws, with the enum name and the numeric code
            // in the message.
            if (responseMessage.ErrorCode != errorCodeNoError)
            {
                // A code with no member in the enum gets no name, so the message shows only the
                // number.
                string errorCodeName = Enum.GetName(errorCodesEnumType, responseMessage.ErrorCode);

                throw new KirbyResponseErrorException(responseMessage,
                                                      string.Format("Error in response message: {0} (error code: {1})",
                                                                    errorCodeName, responseMessage.ErrorCode));
            }
            return responseMessage;
        }

        private static KirbyCommandMessage CreateCommandMessage(
            ushort commandId, ICommandParameters commandParameters, long timeout)
        {
            var ms = new MemoryStream();
            var writer = new EndianBinaryWriter(new BinaryWriter(ms), false);

            // The command id always comes first, and the parameters follow it with no separator or
            // length field.
            writer.Write(commandId);
            // With null parameters the message holds only the command id.
            if (commandParameters != null)
            {
                commandParameters.Serialize(writer);
            }

            return new KirbyCommandMessage(ms.ToArray(), timeout);
        }
    }
}
