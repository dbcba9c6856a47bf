/*
 * Keeps one process-wide Bluetooth connection manager that wraps a device manager, hooking all its
 * events in the constructor and tracking at most one BtSdkConnection at a time. Device callbacks
 * are turned into the class's own events, which are queued on the dispatcher captured when the
 * singleton is built. TryCreateConnection sets isStartingConnection to block overlapping attempts.
 * Connected, connecting-changed, canceled, opened and failure callbacks clear that flag again. The
 * connection object comes either from TryCreateConnection or from the connecting-changed handler,
 * and the disconnect and cancel handlers close it, unhook it and drop it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using HidLib;
using HidLib.Bth;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;
using X2Sdk.Utils;

namespace X2Sdk.Connections
{
	public class BtConnectionManager
	{
		/// <summary>
		/// Winsock native error codes, read from a Win32Exception by GetErrorCode and mapped to
		/// ConnectionError values by GetConnectionError.
		/// </summary>
		private const int WsaETimedOut = 10060;
		private const int WsaEHostDown = 10064;
		private readonly BthDeviceManager btDeviceManager = new BthDeviceManager();
		private readonly Dispatcher dispatcher;
		/// <summary>
		/// Only the check-and-set in TryCreateConnection takes this lock; every other write to
		/// isStartingConnection is unlocked.
		/// </summary>
		private readonly object isStartingConnectionLock = new object();

		/// <summary>
		/// Names seen on the previous BaseunitsChanged callback, so BaseunitsChanged is raised only
		/// when the set of names differs.
		/// </summary>
		private readonly List<string> lastFoundBaseUnitNames = new List<string>();
		private BtSdkConnection connection;
		public event Action<UsbSdkConnection> ConnectionAvailable;
		public event Action BaseunitsChanged;
		public event Action<bool> CapabilityChanged;
		public event Action<string, Exception> BtFailed;
		public event Action SearchFinished;
		public bool IsBluetoothStarted => btDeviceManager.Active;
		public bool IsConnecting => btDeviceManager.Connecting;
		public bool IsConnected => btDeviceManager.Connected;
		public bool IsCapable => btDeviceManager.Capable;
		public bool IsScanning => btDeviceManager.Scanning;
		public bool IsScanningStarted => btDeviceManager.ScanInProgress;

		/// <summary>
		/// Dispatcher.CurrentDispatcher belongs to whichever thread first touches the class, and
		/// every queued event runs on that thread.
		/// </summary>
		private static readonly BtConnectionManager instance = new BtConnectionManager(Dispatcher.CurrentDispatcher);

		public static BtConnectionManager Instance => instance;

		public List<string> BaseUnitNames => btDeviceManager.BaseunitNames;

		private BtConnectionManager(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
			btDeviceManager.BaseunitsChanged += BtDeviceManagerBaseunitsChanged;
			btDeviceManager.CapabilityChanged += BtDeviceManagerCapabilityChanged;
			btDeviceManager.ConnectionFailed += BtDeviceManagerConnectionFailed;
			btDeviceManager.DeviceConnected += BtDeviceManagerOnDeviceConnected;
			btDeviceManager.DeviceDisconnected += BtDeviceManagerOnDeviceDisconnected;
			btDeviceManager.ScanningTimedOut += BtDeviceManagerOnScanningTimedOut;
			btDeviceManager.ScanStateChanged += OnConnectionStateChanged;
			btDeviceManager.ActivationChanged += OnConnectionStateChanged;
			btDeviceManager.ConnectingChanged += BtDeviceManagerOnConnectingChanged;
			btDeviceManager.ConnectionCanceled += BtDeviceManagerOnConnectionCanceled;
		}

		private void BtDeviceManagerOnConnectionCanceled(object sender, EventArgs eventArgs)
		{
			log.Debug("BtDeviceManagerOnConnectionCanceled");
			// Clearing the flag lets a new TryCreateConnection start once the canceled connection
			// is torn down.
			isStartingConnection = false;
			HandleDisconnectedDevice(sender);
		}

		private void ConnectionOnBackgroundException(Exception exception)
		{
			log.Debug("ConnectionOnBackgroundException: " + (exception == null ? "" : exception.Message));
			// The flag is read before it is cleared so the message tells a failure during an
			// attempt from one on an established link; only the latter closes the connection here.
			bool wasIsStartingConnection = isStartingConnection;
			isStartingConnection = false;
			if (wasIsStartingConnection)
			{
				OnBtFailed("Bluetooth failed during connection", exception);
			}
			else
			{
				OnBtFailed("BackgroundException for Bluetooth", exception);
				if (connection != null && connection.IsOpen)
				{
					connection.Close();
				}
			}
		}

		private void BtDeviceManagerOnDeviceDisconnected(object sender,
			EventArgsLinkConnectivity eventArgsLinkConnectivity)
		{
			HandleDisconnectedDevice(sender);
		}

		private void HandleDisconnectedDevice(object sender)
		{
			// Repeated disconnect or cancel notifications do nothing once the connection is gone.
			if (connection == null)
			{
				return;
			}
			connection.Close();
			// Unhooking keeps the discarded connection from clearing the flag or raising BtFailed
			// later.
			connection.BackgroundException -= ConnectionOnBackgroundException;
			connection.Opened -= ConnectionOnOpened;
			connection = null;
			OnConnectionStateChanged(sender, null);
		}

		private void BtDeviceManagerOnDeviceConnected(object sender,
			EventArgsLinkConnectivity eventArgsLinkConnectivity)
		{
			isStartingConnection = false;
			OnConnectionStateChanged(sender, null);
		}

		private void BtDeviceManagerOnScanningTimedOut(object sender, EventArgs e)
		{
			OnBtFailed("Bluetooth scanning timed out", new ComException("Bluetooth scanning timed out", ComError.ScanTimeOut));
		}

		private void BtDeviceManagerOnConnectingChanged(object sender, EventArgs e)
		{
			isStartingConnection = false;
			// On connect, a connection built by TryCreateConnection is reused. Otherwise, as after
			// a fast connect by address, one is made for the manager's current base unit.
			if (IsConnected)
			{
				if (connection == null)
				{
					log.Debug("Creating new BtSdkConnection for device " + btDeviceManager.Baseunit.Id);
					connection = new BtSdkConnection(btDeviceManager.Baseunit);
					connection.BackgroundException += ConnectionOnBackgroundException;
					connection.Opened += ConnectionOnOpened;
				}
				OnConnectionAvailable(connection);
			}
			OnConnectionStateChanged(sender, e);
		}

		private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		public event Action ConnectionStateChanged;

		private void ConnectionOnOpened(ISdkConnection connection)
		{
			log.Debug("ConnectionOnOpened");
			isStartingConnection = false;
		}

		private void OnConnectionStateChanged(object sender, EventArgs e)
		{
			var handler = ConnectionStateChanged;
			if (handler == null)
			{
				return;
			}
			// BeginInvoke only queues the handler, so subscribers run later on the dispatcher
			// thread, not inside the Bluetooth callback.
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler);
		}

		private void BtDeviceManagerConnectionFailed(object sender, EventArgsConnectFailure e)
		{
			// Example: a Win32Exception with code 10060 maps to
			// BaseunitDistantOrAdapterNotAttached. An exception carrying no Win32Exception gives
			// -1 and maps to Unknown.
			var errorCode = GetErrorCode(e.Exception);
			OnBtFailed("Bluetooth connection failure", new ConnectionException(null, "Bluetooth connection failure",
				GetConnectionError(errorCode), e.Exception));
		}

		private static int GetErrorCode(Exception exception)
		{
			if (exception == null)
			{
				return -1;
			}
			// Only the exception itself and its direct InnerException are checked.
			var w32Exception = exception as Win32Exception ?? exception.InnerException as Win32Exception;
			if (w32Exception != null)
			{
				return w32Exception.NativeErrorCode;
			}

			return -1;
		}

		private static ConnectionError GetConnectionError(int errorCode)
		{
			switch (errorCode)
			{
				case WsaETimedOut:
					return ConnectionError.BaseunitDistantOrAdapterNotAttached;
				case WsaEHostDown:
					return ConnectionError.BaseunitConnectedOtherPcBth;
				default:
					return ConnectionError.Unknown;
			}
		}

		private void OnBtFailed(string message, Exception exception)
		{
			// The flag is cleared even with no subscriber, but ConnectionStateChanged is queued
			// only when BtFailed has one, and ahead of it.
			isStartingConnection = false;
			var handler = BtFailed;
			if (handler == null)
			{
				return;
			}
			OnConnectionStateChanged(this, null);
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler, message, exception);
		}

		private void BtDeviceManagerCapabilityChanged(object sender, EventArgs e)
		{
			var handler = CapabilityChanged;
			if (handler == null)
			{
				return;
			}
			OnConnectionStateChanged(this, null);
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler, btDeviceManager.Capable);
		}

		private void BtDeviceManagerBaseunitsChanged(object sender, EventArgs e)
		{
			var baseunitChanged = false;
			log.Debug("BtDeviceManagerBaseunitsChanged " + btDeviceManager.BaseunitNames.Count + " First:" +
			          (btDeviceManager.BaseunitNames.Count > 0 ? btDeviceManager.BaseunitNames.First() : "<none>"));
			// Counts are compared first, then membership. For example, the previous [A, B] and the
			// current [B, A] count as unchanged, while [A] and then [A, C] count as changed.
			if (lastFoundBaseUnitNames.Count != btDeviceManager.BaseunitNames.Count ||
			    !btDeviceManager.BaseunitNames.All(lastFoundBaseUnitNames.Contains))
			{
				log.Debug("List of available Bluetooth base units is changed");
				lastFoundBaseUnitNames.Clear();
				if (btDeviceManager.BaseunitNames == null)
				{
					return;
				}
				lastFoundBaseUnitNames.AddRange(btDeviceManager.BaseunitNames);
				baseunitChanged = true;
			}
			if (baseunitChanged)
			{
				OnBaseUnitsChanged();
			}
			// SearchFinished is queued on every callback, whether or not the list changed.
			OnSearchFinished();
		}

		private void OnSearchFinished()
		{
			var handler = SearchFinished;
			if (handler == null)
			{
				return;
			}
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler);
		}


		private void OnConnectionAvailable(BtSdkConnection btSdkConnection)
		{
			var handler = ConnectionAvailable;
			if (handler == null)
			{
				return;
			}
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler, btSdkConnection);
		}

		private void OnBaseUnitsChanged()
		{
			var handler = BaseunitsChanged;
			if (handler == null)
			{
				return;
			}
			dispatcher.BeginInvoke(DispatcherPriority.Normal, handler);
		}

		public void StartBt()
		{
			btDeviceManager.Start();
		}

		public void StopBt()
		{
			btDeviceManager.Stop();
		}

		public void StartScan()
		{
			if (btDeviceManager.ScanInProgress) // Scanning is already running.
			{
				return;
			}
			btDeviceManager.StartDiscovery();
			// Unlike the other notifications, this raises ConnectionStateChanged directly on the
			// caller's thread.
			var handler = ConnectionStateChanged;
			if (handler == null)
			{
				return;
			}
			handler();
		}

		public void StopScan()
		{
			btDeviceManager.StopDiscovery();
		}

		private bool isStartingConnection;

		/// <summary>
		/// Returns false when an attempt is already running, a link exists or is in progress, the
		/// name is unknown and no address is given, or no MAC is found. True only means ConnectAddr
		/// was issued, and the outcome arrives through the device events.
		/// </summary>
		public bool TryCreateConnection(string baseUnitName, string address = null)
		{
			// The lock makes the check and the set one step, so two callers cannot both start an
			// attempt.
			lock (isStartingConnectionLock)
			{
				if (isStartingConnection)
				{
					return false;
				}
				isStartingConnection = true;
			}

			log.Debug("Lets try to connect " + baseUnitName + "...");

			if (btDeviceManager.Connected || btDeviceManager.Connecting || (connection != null && connection.IsOpen))
			{
				isStartingConnection = false;
				return false;
			}

			// The name is not among the discovered base units, so a non-empty address allows a
			// direct connect without discovery.
			if (btDeviceManager.BaseunitNames.All(x => x != baseUnitName))
			{
				if (!string.IsNullOrEmpty(address))
				{
					StopScan();
					log.Debug("Tries fast connect to " + address);
					try
					{
						// The finally clears the flag whether ConnectAddr succeeds or throws; on a
						// throw the connection is torn down and the exception is rethrown.
						btDeviceManager.ConnectAddr(address, false);
						return true;
					}
					catch (Exception)
					{
						HandleDisconnectedDevice(this);
						throw;
					}
					finally
					{
						isStartingConnection = false;
					}
				}
				log.Debug("No matched preferred base unit name (" + baseUnitName + ")");
				isStartingConnection = false;
				return false;
			}
			// Discovery is stopped before connecting to a unit it found.
			StopScan();
			log.Debug("found " + baseUnitName);

			try
			{
				BthDevice btDevice =
					btDeviceManager.BaseunitDevices.First(
						x => x.Info.DeviceName == baseUnitName);
				// The connection object exists before ConnectAddr, so the connecting-changed
				// handler reuses it instead of building another.
				connection = new BtSdkConnection(btDevice);
				string macAddr = btDeviceManager.GetMacAddr(btDevice.Info.DeviceName);
				if (macAddr == null)
				{
					isStartingConnection = false;
					return false;
				}
				connection.BackgroundException += ConnectionOnBackgroundException;
				connection.Opened += ConnectionOnOpened;
				btDeviceManager.ConnectAddr(macAddr, false);
			}
			catch (Exception)
			{
				HandleDisconnectedDevice(this);
				return false;
			}
			// The flag stays set until a device callback (connected, connecting changed, canceled,
			// opened or failure) clears it.
			return true;
		}
	}
}
