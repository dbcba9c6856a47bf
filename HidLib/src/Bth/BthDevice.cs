/*
 * Presents one Bth link as a link device: identity, report sizes, connection state, reading and
 * writing all pass straight to the wrapped Bth. It listens to the Bth's PropertyChanged and
 * ConnectionFailed events, turns the Connected notice into LinkConnected or LinkDisconnected, and
 * repeats connect failures with itself as sender. Each instance gets a fresh Id, but equality and
 * hashing come from the wrapped Bth, which compares base units, so two wrappers of the same base
 * unit are equal while their Ids differ.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using NLog;

namespace HidLib.Bth
{
    [SuppressMessage("ReSharper", "RedundantExplicitInterfaceSpecification")]
    public class BthDevice : ILinkDevice, IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly Bth bth;

        public ushort VendorId { get { return bth.VendorId; } }
        public ushort ProductId { get { return bth.ProductId; } }
        public byte[] InputReportBuffer { get { return bth.InputReportBuffer; } }
        public short InputReportByteLength { get { return bth.InputReportByteLength; } }
        public short OutputReportByteLength { get { return bth.OutputReportByteLength; } }
        public bool Connected { get { return bth.Connected; } }

        internal event EventHandler<EventArgsLinkConnectivity> LinkConnected;
        internal event EventHandler<EventArgsLinkConnectivity> LinkDisconnected;
        internal event EventHandler<EventArgsConnectFailure> ConnectionFailed;

        /// <summary>
        /// Bth.Dispose clears the base unit, so this turns true after Dispose.
        /// </summary>
        public bool IsDisposed { get { return bth.Baseunit == null; } }

        public Guid Id { get; private set; }

        /// <summary>
        /// Bth's constructor throws for a null base unit or a zero vid or pid, so no device is
        /// built from them.
        /// </summary>
        internal BthDevice(InTheHand.Net.Sockets.BluetoothDeviceInfo baseunit, ushort vid, ushort pid)
        {
            bth = new Bth(baseunit, vid, pid);
            bth.PropertyChanged += OnPropertyChanged;
            bth.ConnectionFailed += OnConnectionFailed;

            Id = Guid.NewGuid();
        }


        #region listeners

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs property)
        {
            // Only the Connected notice is relayed; other property names are ignored.
            if (property.PropertyName.Equals(Bth.PropertyConnected))
            {
                NotifyConnectedChanged();
            }
        }

        /// <summary>
        /// Which event fires depends on Connected at the moment of the notice: Bth raises it after
        /// a successful connect, when Connected is true, and after Disconnect has dropped its
        /// client, when it is false.
        /// </summary>
        private void NotifyConnectedChanged()
        {
            var args = new EventArgsLinkConnectivity(this);
            if (Connected)
            {
                log.Debug("NotifyConnectedChanged Connected");

                if (LinkConnected == null)
                {
                    return;
                }

                LinkConnected(this, args);
                return;
            }

            log.Debug("NotifyConnectedChanged Disconnected");

            if (LinkDisconnected == null)
            {
                return;
            }

            LinkDisconnected(this, args);
        }

        /// <summary>
        /// The event arguments are passed on unchanged; only the sender becomes this device.
        /// </summary>
        private void OnConnectionFailed(object sender, EventArgsConnectFailure args)
        {
            if (ConnectionFailed == null)
            {
                return;
            }

            ConnectionFailed(this, args);
        }

        #endregion listeners


        #region connectivity

        public void Connect()
        {
            log.Debug("Connecting on BthDevice {0}", Id);

            bth.Connect();
        }

        public void Disconnect()
        {
            bth.Disconnect();
        }

        /// <summary>
        /// Returns null instead of throwing once the device is disposed, since the base unit is
        /// then null.
        /// </summary>
        public string Address
        {
            get
            {
                if (bth == null)
                {
                    return null;
                }

                if (bth.Baseunit == null)
                {
                    return null;
                }

                if (bth.Baseunit.DeviceAddress == null)
                {
                    return null;
                }

                return bth.Baseunit.DeviceAddress.ToString();            
            }
        }

        #endregion connectivity

        #region read/write

        public bool Read(int timeout)
        {
            return bth.Read(timeout);
        }

        public bool Write(byte[] data)
        {
            return bth.Write(data);
        }

        #endregion read/write

        /// <summary>
        /// Gives an empty string after Dispose, when Info is null.
        /// </summary>
        public override string ToString()
        {
            if (Info != null)
            {
                return Info.DeviceName;
            }

            return string.Empty;
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other.GetType() != GetType())
            {
                return false;
            }

            return Equals((BthDevice) other);
        }

        private bool Equals(BthDevice other)
        {
            return bth.Equals(other.bth);
        }

        public override int GetHashCode()
        {
            return bth.GetHashCode();
        }

        /// <summary>
        /// Handlers are detached before Bth.Dispose, so the Connected notice raised by its
        /// Disconnect does not reach this device, and no LinkDisconnected is raised on dispose.
        /// </summary>
        public void Dispose()
        {
            bth.PropertyChanged -= OnPropertyChanged;
            bth.ConnectionFailed -= OnConnectionFailed;
            bth.Dispose();
        }

        public InTheHand.Net.Sockets.BluetoothDeviceInfo Info { get { return bth.Baseunit; } }
    }
}
