/*
 * Finds base units on the local IPv4 networks by broadcasting a one-byte UDP probe to port 2014
 * from each local address and collecting the replies as named, addressed units. StartSearch runs
 * DoSearch on a background thread. DoSearch clears the shared result list and repeats
 * PerformSearch three times. Each pass sends one probe per adapter, starts one asynchronous
 * receive per socket and waits up to 500 ms before closing the sockets. ReceiveAsyncCallback runs
 * on other threads and adds units under lockObject. When all passes end, SearchFinished is raised
 * on the caller's dispatcher, unless CancelSearch aborted the thread first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using X2Sdk.Interfaces;

namespace X2Sdk.Discovery
{
    public class HttpBaseUnitDiscovery : IBaseUnitDiscovery
    {
        /// <summary>
        /// UDP port the probe is sent to on each subnet's broadcast address.
        /// </summary>
        private const int port = 2014;
        /// <summary>
        /// Milliseconds, used both as the socket receive timeout and as the longest wait for
        /// replies in one pass.
        /// </summary>
        private const int timeout = 500;
        /// <summary>
        /// Number of probe passes per search; results from all passes accumulate in one list.
        /// </summary>
        private const int attempts = 3;

        /// <summary>
        /// Guards baseUnits and clientCount, which are written both by the search thread and by
        /// receive callbacks.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly Collection<IDiscoveredBaseUnit> baseUnits = new Collection<IDiscoveredBaseUnit>();

        /// <summary>
        /// Sockets in the current pass still waiting for a reply; reset each pass and counted down
        /// on a failed send or a received reply, so the wait loop can end early at zero.
        /// </summary>
        private int clientCount;
        private Thread thread;
        private SearchFinishedHandler searchFinished;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True from StartSearch until DoSearch finishes or CancelSearch returns, since both reset
        /// thread to null.
        /// </summary>
        public bool IsSearching
        {
            get
            {
                return this.thread != null;
            }
        }

        public Type DiscoveredBaseUnitType
        {
            get
            {
                return typeof(HttpDiscoveredBaseUnit);
            }
        }

        /// <summary>
        /// The dispatcher is handed to the search thread so the finished event can be raised back
        /// on it.
        /// </summary>
        public void StartSearch(System.Windows.Threading.Dispatcher dispatcher)
        {
            if (this.thread != null)
            {
                throw new InvalidOperationException("A search is already in progress.");
            }

            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            // Background, so an unfinished search does not keep the process from exiting.
            this.thread = new Thread(this.DoSearch)
            {
                IsBackground = true
            };
            this.thread.Start(dispatcher);
            log.Debug("Searching for base units.");
        }

        /// <summary>
        /// Aborts the search thread and waits for it to end; if the abort lands before DoSearch
        /// reaches the event, SearchFinished is not raised.
        /// </summary>
        public void CancelSearch()
        {
            if (this.thread == null)
            {
                throw new InvalidOperationException("No search is currently in progress.");
            }

            log.Debug("Canceling ongoing search."); 
            this.thread.Abort();
            this.thread.Join();

            this.thread = null;
        }

        /// <summary>
        /// Handlers are added and removed without a lock: each loop reads the delegate, builds the
        /// combined or reduced one and swaps it in with CompareExchange, retrying if another thread
        /// changed the field in between.
        /// </summary>
        public event SearchFinishedHandler SearchFinished
        {
            add
            {
                SearchFinishedHandler current = this.searchFinished;
                SearchFinishedHandler previous;
                do
                {
                    previous = current;
                    SearchFinishedHandler updated = (SearchFinishedHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.searchFinished, updated, previous);
                }
                while (current != previous);
            }
            remove
            {
                SearchFinishedHandler current = this.searchFinished;
                SearchFinishedHandler previous;
                do
                {
                    previous = current;
                    SearchFinishedHandler updated = (SearchFinishedHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.searchFinished, updated, previous);
                }
                while (current != previous);
            }
        }

        private void DoSearch(object arg)
        {
            System.Windows.Threading.Dispatcher dispatcher = (System.Windows.Threading.Dispatcher)arg;
            lock (this.lockObject)
            {
                // Cleared once per search, not per pass, so units found in any of the three passes
                // are reported together.
                this.baseUnits.Clear();
            }

            for (int i = 0; i < attempts; ++i)
            {
                this.PerformSearch();
            }

            if (this.searchFinished != null)
            {
                // BeginInvoke queues the handlers on the dispatcher's thread and returns at once,
                // passing the found units as a read-only collection.
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, this.searchFinished, new ReadOnlyCollection<IDiscoveredBaseUnit>(this.baseUnits));
            }

            this.thread = null;
        }

        private void PerformSearch()
        {
            Collection<uint> hostAddresses = GetHostAddresses();
            Collection<UdpClient> udpClients = new Collection<UdpClient>();

            lock (this.lockObject)
            {
                // Set before any probe is sent so that early callbacks count down from the full
                // number.
                this.clientCount = hostAddresses.Count;
            }

            foreach (uint address in hostAddresses)
            {
                uint broadcastAddress = address | ~GetSubnetMask(address);

                var hostAdr = new IPAddress(address);
                var subnetAdr = new IPAddress(broadcastAddress);

                log.Debug("Discovering base units on network {0} (IP {1}).", subnetAdr, hostAdr);

                var endpoint = new IPEndPoint(subnetAdr, port);
                // An adapter that cannot bind or send (e.g. network unreachable) is skipped, so the
                // other adapters are still searched and the search still finishes.
                try
                {
                    // Port 0 takes any free port on this local address, so the probe is sent from
                    // it and replies come back to this socket.
                    var broadcaster = new UdpClient(new IPEndPoint(hostAdr, 0));
                    broadcaster.EnableBroadcast = true;

                    // Added before sending so the socket is still closed at the end of the pass if
                    // a later step throws.
                    udpClients.Add(broadcaster);

                    broadcaster.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, HttpBaseUnitDiscovery.timeout);
                    broadcaster.Client.ReceiveTimeout = HttpBaseUnitDiscovery.timeout;

                    byte[] probe = Encoding.ASCII.GetBytes("*");

                    broadcaster.Send(probe, probe.Length, endpoint);
                    // One receive per socket, so each pass takes at most one reply per adapter;
                    // the tuple gives the callback the socket and an endpoint to fill.
                    broadcaster.BeginReceive(ReceiveAsyncCallback, new Tuple<UdpClient, IPEndPoint>(broadcaster, endpoint));
                }
                catch (SocketException ex)
                {
                    log.Warn("Could not send a discovery probe on network {0} (IP {1}): {2}", subnetAdr, hostAdr, ex.Message);
                    lock (this.lockObject)
                    {
                        // This adapter will never reply, so it leaves the count the wait loop
                        // watches.
                        this.clientCount--;
                    }
                }
            }

            var start = DateTime.Now;
            // Polls every 100 ms until every socket has had a reply or 500 ms have passed.
            while (this.clientCount > 0 && DateTime.Now.Subtract(start).TotalMilliseconds < HttpBaseUnitDiscovery.timeout)
            {
                Thread.Sleep(100);
            }

            foreach (UdpClient client in udpClients)
            {
                // Closing ends any still-pending receive; its callback then gets
                // ObjectDisposedException and does nothing.
                client.Close();
            }
        }

        private void ReceiveAsyncCallback(IAsyncResult result)
        {
            var tuple = (Tuple<UdpClient, IPEndPoint>)result.AsyncState;

            UdpClient udpClient = tuple.Item1;
            IPEndPoint remoteEP = tuple.Item2;

            try
            {
                // EndReceive replaces remoteEP with the sender's endpoint, so the stored address
                // is the replying unit's, not the broadcast address.
                byte[] response = udpClient.EndReceive(result, ref remoteEP);
                string baseUnitName = Encoding.UTF8.GetString(response);

                IPAddress baseUnitAddress = remoteEP.Address;
                lock (this.lockObject)
                {
                    // Marks this socket as answered for the wait loop.
                    this.clientCount--;

                    // only add base unit if not already in list
                    if (this.baseUnits.Count(unit => unit.Name == baseUnitName) == 0)
                    {
                        // Units are keyed by name; a later reply with the same name, even from
                        // another address, is ignored.
                        this.baseUnits.Add(new HttpDiscoveredBaseUnit(baseUnitName, baseUnitAddress));
                        log.Info("Discovered {0}.", baseUnitName);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // timeout expired; client was closed
            }
            catch (Exception ex)
            {
                log.Warn("Exception occured when ending asynchronous operation.", ex);
            }
        }

        /// <summary>
        /// Keeps only IPv4 addresses of the local host name, each packed into a uint; an empty
        /// result makes a pass send nothing and skip the wait.
        /// </summary>
        private static Collection<uint> GetHostAddresses()
        {
            IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            var addresses = new Collection<uint>();

            foreach (IPAddress hostAddress in hostAddresses)
            {
                if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    addresses.Add(BitConverter.ToUInt32(hostAddress.GetAddressBytes(), 0));
                }
            }

            return addresses;
        }

        /// <summary>
        /// Returns the mask of the adapter whose unicast IPv4 address equals the given one, packed
        /// the same way as the address.
        /// </summary>
        private static uint GetSubnetMask(uint address)
        {
            var ipAddress = new IPAddress(address);
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ipAddress.Equals(ip.Address))
                        {
                            return BitConverter.ToUInt32(ip.IPv4Mask.GetAddressBytes(), 0);
                        }
                    }
                }
            }

            // If no adapter matches, a 255.255.255.0 mask is assumed, in the same byte order.
            return BitConverter.ToUInt32(new byte[] { 255, 255, 255, 0 }, 0);
        }
    }
}
