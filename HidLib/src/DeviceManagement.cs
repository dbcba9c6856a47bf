using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HidLib
{
    /// <summary>
    /// Lists present device interfaces of a class (setupapi) and registers a window for their
    /// arrival and removal messages (user32).
    /// </summary>
    internal sealed class DeviceManagement
    {
        internal const int WmDevicechange = 0x0219;
        internal const int DbtDeviceArrival = 0x8000;
        internal const int DbtDeviceRemoveComplete = 0x8004;

        private const int DbtDevtypDeviceinterface = 5;
        private const int DeviceNotifyWindowHandle = 0;
        private const int DigcfPresent = 0x02;
        private const int DigcfDeviceinterface = 0x10;

        /// <summary>
        /// Byte offset of dbcc_name, where the device path starts in a DEV_BROADCAST_DEVICEINTERFACE.
        /// </summary>
        private static readonly int nameOffset = Marshal.OffsetOf(typeof(DevBroadcastDeviceinterface), "dbcc_name").ToInt32();

        #region DLL API imports

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DevBroadcastDeviceinterface notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SpDeviceInterfaceData deviceInterfaceData);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        #endregion

        /// <summary>
        /// Asks for WM_DEVICECHANGE messages to the window when a device interface of the class
        /// arrives or is removed.
        /// </summary>
        internal bool RegisterForDeviceNotifications(IntPtr windowHandle, Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            var filter = new DevBroadcastDeviceinterface();
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DbtDevtypDeviceinterface;
            filter.dbcc_classguid = classGuid;

            deviceNotificationHandle = RegisterDeviceNotification(windowHandle, ref filter, DeviceNotifyWindowHandle);
            return deviceNotificationHandle != IntPtr.Zero;
        }

        internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            UnregisterDeviceNotification(deviceNotificationHandle);
        }

        /// <summary>
        /// Fills devicePathNames from index 0 with the paths of the present interfaces of the
        /// class, at most as many as the array holds.
        /// </summary>
        /// <returns>true if at least one path was found</returns>
        internal bool FindDeviceFromGuid(Guid classGuid, ref string[] devicePathNames)
        {
            var found = 0;
            var deviceInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceinterface);
            try
            {
                var interfaceData = new SpDeviceInterfaceData();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);

                while (found < devicePathNames.Length && SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref classGuid, found, ref interfaceData))
                {
                    // The first call only reports the size the detail data needs.
                    var bufferSize = 0;
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);

                    var detailData = Marshal.AllocHGlobal(bufferSize);
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: the DWORD and one character,
                        // padded to 8 on 64-bit. The path follows the DWORD.
                        Marshal.WriteInt32(detailData, IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8);
                        if (!SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detailData, bufferSize, ref bufferSize, IntPtr.Zero))
                        {
                            break;
                        }
                        devicePathNames[found] = Marshal.PtrToStringAuto(IntPtr.Add(detailData, 4));
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detailData);
                    }
                    found++;
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return found > 0;
        }

        /// <summary>
        /// Device path carried by a WM_DEVICECHANGE arrival or removal message.
        /// </summary>
        /// <returns>the path, or string.Empty when the message is not about a device interface</returns>
        internal string GetDevicePathName(Message m)
        {
            var header = (DevBroadcastHdr)Marshal.PtrToStructure(m.LParam, typeof(DevBroadcastHdr));
            if (header.dbch_devicetype != DbtDevtypDeviceinterface)
            {
                return string.Empty;
            }
            return Marshal.PtrToStringAuto(IntPtr.Add(m.LParam, nameOffset));
        }

        #region DLL structures

        // DEV_BROADCAST_HDR
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastHdr
        {
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }

        // DEV_BROADCAST_DEVICEINTERFACE
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            /// <summary>
            /// First character of the name; the rest follows it in the message block.
            /// </summary>
            internal short dbcc_name;
        }

        // SP_DEVICE_INTERFACE_DATA
        [StructLayout(LayoutKind.Sequential)]
        private struct SpDeviceInterfaceData
        {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal IntPtr Reserved;
        }

        #endregion
    }
}
