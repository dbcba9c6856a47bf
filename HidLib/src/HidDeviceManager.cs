/*
 * Keeps a live list of attached HID devices that match one vendor ID and a set of product IDs.
 * Start registers for device-change notifications on a window handle, then scans the devices
 * already present. Later arrival and removal messages reach OnWndProcMessage, which adds or
 * removes entries in ConnectedDevices and raises DeviceConnected, DeviceDisconnected and
 * PropertyChanged. With the formHandle constructor, no window is created, so the caller's window
 * procedure must pass its messages to OnWndProcMessage. Dispose stops the notifications and
 * disconnects every listed device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using HidLib.Properties;

namespace HidLib
{
    public sealed class HidDeviceManager : IDisposable, INotifyPropertyChanged
    {
        private readonly ushort vid;
        private readonly List<ushort> pids;
        /// <summary>
        /// Keyed by device path. It only ever holds devices whose HidDevice reported Connected
        /// after opening.
        /// </summary>
        private readonly Dictionary<string, ILinkDevice> connectedDevices = new Dictionary<string, ILinkDevice>();
        private readonly DeviceManagement deviceManagement = new DeviceManagement();
        private readonly Guid hidGuid;
        private readonly IntPtr formHandle;
        private readonly HidWindow window;

        private readonly CommunicationProtocolMode communicationProtocolMode;

        /// <summary>
        /// Filled by RegisterForDeviceNotifications in Start and handed back to
        /// StopReceivingDeviceNotifications in Dispose.
        /// </summary>
        private IntPtr deviceNotificationHandle;

        /// <summary>
        /// Contains the connected devices, key is the device path.
        /// </summary>
        public Dictionary<string, ILinkDevice> ConnectedDevices
        {
            get { return connectedDevices; }
        }

        public event EventHandler<EventArgsLinkConnectivity> DeviceConnected;
        public event EventHandler<EventArgsLinkConnectivity> DeviceDisconnected;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Listens new devices connected and removed and contains collection of currently connected.
        /// </summary>
        /// <param name="vid">Vendor ID, like 0x045E for Microsoft.</param>
        /// <param name="pids">Collection of Product IDs to listen that uniquely identifies the device.</param>
        /// <param name="protocolMode">Communication Protocol mode that is used to communicate with the Pdm2 devices.</param>
        public HidDeviceManager(ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode = CommunicationProtocolMode.Standard)
        {
            communicationProtocolMode = protocolMode;

            // The window's message hook feeds OnWndProcMessage. Its handle is the notification
            // target used in Start.
            window = new HidWindow();

            formHandle = window.Handle;
            window.OnWinProc += OnWndProcMessage;

            this.vid = vid;
            // Copied, so later changes to the caller's sequence do not change which devices match.
            // A null sequence throws here.
            this.pids = new List<ushort>(pids);

            // Fills the HID interface class GUID used both to register for notifications and to
            // enumerate present devices.
            Hid.HidD_GetHidGuid(ref hidGuid);
        }

        public HidDeviceManager(IntPtr formHandle, ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode = CommunicationProtocolMode.Standard)
        {
            communicationProtocolMode = protocolMode;

            this.formHandle = formHandle;

            this.vid = vid;
            this.pids = new List<ushort>(pids);

            Hid.HidD_GetHidGuid(ref hidGuid);
        }

        /// <summary>
        /// starts listening for  connect / disconnect events and
        /// searches for already connected devices
        /// </summary>
        public void Start()
        {
            deviceManagement.RegisterForDeviceNotifications(formHandle, hidGuid, ref deviceNotificationHandle);
            SearchUsbDevices();
        }

        /// <summary>
        /// Searches for any usb device matching vid and pids
        /// </summary>
        private void SearchUsbDevices()
        {
            // Room for at most 128 device paths. Unused slots stay null, and that null ends the
            // scan.
            var deviceCollection = new string[128];
            if (!deviceManagement.FindDeviceFromGuid(hidGuid, ref deviceCollection))
            {
                return;
            }
            var i = 0;

            // Visits entries in order until a null slot or the array end. With three paths found,
            // i takes 0, 1 and 2, then slot 3 is null and the loop stops.
            do
            {
                ConnectDevice(deviceCollection[i++]);
            } while (i != deviceCollection.Length && deviceCollection[i] != null);
        }

        public void OnWndProcMessage(ref Message m)
        {
            if (m.Msg != DeviceManagement.WmDevicechange)
            {
                return;
            }

            // Only arrival and remove-complete are acted on. Every other device-change code is
            // ignored.
            switch (m.WParam.ToInt32())
            {
                case DeviceManagement.DbtDeviceArrival:
                    var deviceAddedDevicePath = deviceManagement.GetDevicePathName(m);
                    // An empty path means no device path could be read from the message, so
                    // nothing is attempted.
                    if (!string.Empty.Equals(deviceAddedDevicePath))
                    {
                        ConnectDevice(deviceAddedDevicePath);
                    }
                    break;

                case DeviceManagement.DbtDeviceRemoveComplete:
                    var deviceRemovedDevicePath = deviceManagement.GetDevicePathName(m);
                    if (!String.Empty.Equals(deviceRemovedDevicePath))
                    {
                        RemoveDevice(deviceRemovedDevicePath);
                    }
                    break;
            }
        }

        /// <summary>
        /// connects device and delivers connect event
        /// </summary>
        /// <param name="devicePathName"></param>
        private void ConnectDevice(string devicePathName)
        {
            // Skipping known paths keeps a repeated arrival, or a rescan, from opening a second
            // Hid on the same device.
            if (connectedDevices.ContainsKey(devicePathName))
            {
                return;
            }
            var linkDevice = new HidDevice(devicePathName: devicePathName, vid: vid, pids: pids, protocolMode: communicationProtocolMode);
            // A wrong vendor or product ID, or failed read or write handles, leaves Connected
            // false. Such devices are dropped without any event.
            if (!linkDevice.Connected)
            {
                return;
            }
            // The device is added before the notifications, so handlers already find it in
            // ConnectedDevices.
            connectedDevices.Add(devicePathName, linkDevice);
            OnPropertyChanged("ConnectedDevices");
            OnDeviceConnected(linkDevice);
        }

        /// <summary>
        /// disconnect a known device and deliver disconnect event
        /// </summary>
        /// <param name="devicePathName"></param>
        private void RemoveDevice(string devicePathName)
        {
            ILinkDevice linkDevice;
            if (!connectedDevices.TryGetValue(devicePathName, out linkDevice))
            {
                return;
            }
            // The device is closed before it is removed, so the DeviceDisconnected handler
            // receives an already disconnected device.
            linkDevice.Disconnect();
            connectedDevices.Remove(devicePathName);
            OnPropertyChanged("ConnectedDevices");
            OnDeviceDisconnected(linkDevice);
        }

        /// <summary>
        /// Invokes DeviceConnected event with parameters.
        /// </summary>
        /// <param name="linkDevice">Device</param>
        private void OnDeviceConnected(HidDevice linkDevice)
        {
            // Copying to a local means a handler that unsubscribes between the null check and the
            // call cannot cause a null invocation.
            var handler = DeviceConnected;
            if (handler != null)
            {
                handler(this, new EventArgsLinkConnectivity(linkDevice));
            }
        }

        /// <summary>
        /// Invokes DeviceDisconnected event with parameters.
        /// </summary>
        /// <param name="linkDevice">Device</param>
        private void OnDeviceDisconnected(ILinkDevice linkDevice)
        {
            var handler = DeviceDisconnected;
            if (handler != null)
            {
                handler(this, new EventArgsLinkConnectivity(linkDevice));
            }
        }

        /// <summary>
        /// stops listening for devices and disconnects currently connected devices
        /// </summary>
        public void Dispose()
        {
            // Notifications stop first, so no arrival message can add a device while the others
            // are being disconnected.
            deviceManagement.StopReceivingDeviceNotifications(deviceNotificationHandle);

            // Null when the formHandle constructor was used; the caller owns that window.
            if (window != null)
            {
                window.OnWinProc -= OnWndProcMessage;
                window.Close();
            }

            // Entries stay in ConnectedDevices after this, and no DeviceDisconnected event is
            // raised for them.
            DisconnectDevices();
        }

        private void DisconnectDevices()
        {
            foreach (var device in connectedDevices)
            {
                var linkDevice = device.Value;
                if (linkDevice != null)
                {
                    linkDevice.Disconnect();
                }
            }
        }

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged(string propertyName)
        {
            // Copied to a local for the same reason as in OnDeviceConnected.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
