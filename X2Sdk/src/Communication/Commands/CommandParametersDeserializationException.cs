/*
 * Exception type that carries only a message, for failures while turning command parameters back
 * into objects.
 */
using System;

namespace X2Sdk.Communication.Commands
{
    internal class CommandParametersDeserializationException : Exception
    {
        public CommandParametersDeserializationException(string message)
            : base(message)
        {
        }
    }
}
