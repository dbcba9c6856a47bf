/*
 * Moves Messages over a link device in both directions. Sends are framed by FrameBuilder and
 * written under a lock. A background thread started by the constructor reads reports until the
 * device disconnects. For each report it optionally acks, parses the frame through FrameParser and
 * raises MessageReceived, then checks the peer's 4-bit frame counter. Errors on that thread are
 * reported through the SocketException event instead of ending the loop.
 */
namespace X2Sdk.Communication.Hid {
	using System;
	using System.Threading;

	using HidLib;

	using NLog;

	using X2Sdk.Communication.General;

	internal class MessageSocket : IMessageSocket
	{
		private const int packetReadTimeout = 5003;

		private readonly static Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Static, so it applies to every socket at once: when false, sends are dropped and
		/// received reports are read but discarded without ack or event.
		/// </summary>
		private static bool enabled = true;
        internal static bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public bool Connected
        {
            get
            {
                return this.linkDevice.Connected;
            }
        }

        public ILinkDevice LinkDevice
        {
            get
            {
                return this.linkDevice;
            }
        }

        private readonly ILinkDevice linkDevice;

		private readonly FrameParser frameParser;

		private readonly FrameBuilder frameBuilder;

		/// <summary>
		/// Null turns acks off; otherwise this code is sent back whenever an incoming frame
		/// requests an ack.
		/// </summary>
		private readonly ushort? ackCmdCode;

		/// <summary>
		/// Serializes SendMessage callers with acks from the receive thread, so the shared frame
		/// counter advances in the same order frames hit the wire.
		/// </summary>
		private readonly object txLock = new object();

		public event EventHandler<MessageReceivedEventArgs> MessageReceived;

		public event EventHandler<SocketExceptionEventArgs> SocketException;

		public MessageSocket(ILinkDevice linkDevice, ushort? ackCmdCode)
		{
			this.linkDevice = linkDevice;
		    this.ackCmdCode = ackCmdCode;

			this.frameParser = new FrameParser(linkDevice);

			this.frameBuilder = new FrameBuilder();

			// IsBackground keeps this thread from holding the process open; it runs until
			// linkDevice.Connected turns false.
			Thread t = new Thread(this.RxThread)
			                       {
									   IsBackground = true,
									   Name = "MessageSocket.rxThread"
			                       };
			t.Start();
		}

		public void Disconnect()
		{
			this.linkDevice.Disconnect();
		}

		public void SendMessage(Message message)
		{
            if (!MessageSocket.Enabled)
            {
                return;
            }

			byte[] frameData;
			lock (this.txLock)
			{
				frameData = this.frameBuilder.BuildFrame(message);

				this.linkDevice.Write(frameData);
			}
		}

	    private void RxThread()
	    {
		    byte? rxFrameCounter = null;
	        while (this.linkDevice.Connected)
	        {
	            try
	            {
	                // A false result means the wait timed out; the loop then re-checks Connected.
	                bool gotPacket = this.linkDevice.Read(packetReadTimeout);

					if (!gotPacket)
					{
						continue;
					}

                    if (!MessageSocket.Enabled)
                    {
                        continue;
                    }

					byte[] frameData = this.linkDevice.InputReportBuffer;

					// The ack goes out before parsing, so it is sent even when ParseFrame throws
					// on a bad length.
					if (Frame.AckIsRequested(frameData))
					{
						this.SendAck();
					}

					Message m = this.frameParser.ParseFrame(frameData);

	                if (m != null)
	                {
	                    this.OnMessageReceived(m);
	                }

					// The first frame only seeds the counter. After that, each frame must carry
					// the previous value plus one, mod 16, so 15 expects 0. A mismatch is only
					// logged.
					if (rxFrameCounter.HasValue)
					{
						rxFrameCounter = (byte)((rxFrameCounter + 1) % 16);
						if (rxFrameCounter != (frameData[Frame.FrameInfoIndex] & Frame.FrameCounterMask))
						{
							log.Warn("********** FrameCounter mismatch. (framecounter) {0} != {1} (frameData[1] & 0x0F)",
								rxFrameCounter, frameData[Frame.FrameInfoIndex] & Frame.FrameCounterMask);
						}
					}

					rxFrameCounter = (byte)(frameData[Frame.FrameInfoIndex] & Frame.FrameCounterMask);
	            }
	            catch (Exception exception)
	            {
	                // A disposed device is skipped; the loop goes on and re-checks Connected. Any
	                // other exception is raised as an event, and reading continues.
	                if (exception is ObjectDisposedException)
	                {
	                    continue;
	                }
	                else
	                {
	                    this.OnSocketException(exception);
	                }
	            }
	        }
	    }

		private void SendAck()
		{
			if (ackCmdCode == null)
			{
				return;
			}

			byte[] frameData;
			lock (this.txLock)
			{
				frameData = this.frameBuilder.BuildAckFrame(ackCmdCode.Value);

				this.linkDevice.Write(frameData);
			}
		}

	    private void OnMessageReceived(Message message)
	    {
            // Handlers run synchronously on the receive thread, so a slow handler delays the next
            // read and the counter check.
            if (this.MessageReceived != null)
            {
                this.MessageReceived(this, new MessageReceivedEventArgs
                {
                    Message = message
                });
            }
	    }

        private void OnSocketException(Exception exception)
        {
            if (this.SocketException != null)
            {
                this.SocketException(this, new SocketExceptionEventArgs
                {
                    Exception = exception
                });
            }
        }
	}
}
