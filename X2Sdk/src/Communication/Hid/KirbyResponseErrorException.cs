/*
 * Carries a KirbyResponseMessage alongside the exception text, so a catch block can read the reply
 * that came with the error.
 */
namespace X2Sdk.Communication.Hid {
	using System;

	internal class KirbyResponseErrorException : Exception {

		public KirbyResponseMessage KirbyResponseMessage { get; private set; }

	    public KirbyResponseErrorException(KirbyResponseMessage kirbyResponseMessage, string message) : base(message)
	    {
	        this.KirbyResponseMessage = kirbyResponseMessage;
        }
	}
}
