using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace HidLib
{
    /// <summary>
    /// Implements HID-class commands to transfer bytes to and from an external module.
    /// </summary>
    /// 
    /// <remarks>
    /// 
    /// To increase fault tolerance, the class resets the HID device object pointer and handles when an attempt to transfer 
    /// information fails.  This addresses the failure of calls to CancelIo in Windows XP (and earlier operating systems) 
    /// and HidD_FreePreparsedData in Windows 7 (and earlier operating systems) when a device is removed without being disconnected in the software.
    /// </remarks>
    internal sealed class Hid
    {
        #region Fields

        private const string moduleName = "Hid";
        /// <summary>
        /// Opened with no access rights and used only for the attribute and capability queries.
        /// Reads, writes and the input flush go through readHandle and writeHandle, which are
        /// opened for overlapped I/O.
        /// </summary>
        private readonly SafeFileHandle hidHandle;
        private SafeFileHandle readHandle;
        private SafeFileHandle writeHandle;

        /// <summary>
        /// Values of the HIDP_REPORT_TYPE enumeration, as passed to HidP_GetValueCaps.
        /// </summary>
        internal const Int16 HidPInput = 0;
        internal const Int16 HidPOutput = 1;
        internal const Int16 HidPFeature = 2;

        private readonly string devicePathName;
        private readonly CommunicationProtocolMode communicationProtocolMode;

        private HidpCaps capabilities;
        private HiddAttributes deviceAttributes;

        private byte[] inputReportBuffer;

        #endregion

        #region DLL API imports

        // http://msdn.microsoft.com/en-us/library/aa363431.aspx
        //helps to Acquire the control of your hid device by flushing its buffer
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FlushQueue(SafeFileHandle hidDeviceObject);

        // http://msdn.microsoft.com/en-us/library/ff538862.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_FreePreparsedData(IntPtr preparsedData);

        // http://msdn.microsoft.com/en-us/library/ff538863.aspx
        //identify our specific device by using its vendor id and product id
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HiddAttributes attributes);

        // http://msdn.microsoft.com/en-us/library/ff538907.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetFeature(SafeFileHandle hidDeviceObject, Byte[] lpReportBuffer, Int32 reportBufferLength);

        // http://msdn.microsoft.com/en-us/library/ff538911.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetInputReport(SafeFileHandle hidDeviceObject, Byte[] lpReportBuffer, Int32 reportBufferLength);

        // http://msdn.microsoft.com/en-us/library/ff538924.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

        // http://msdn.microsoft.com/en-us/library/ff538928.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetNumInputBuffers(SafeFileHandle hidDeviceObject, ref Int32 numberBuffers);

        // http://msdn.microsoft.com/en-us/library/ff539679.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, ref IntPtr preparsedData);

        // http://msdn.microsoft.com/en-us/library/ff539683.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetFeature(SafeFileHandle hidDeviceObject, Byte[] lpReportBuffer, Int32 reportBufferLength);

        // http://msdn.microsoft.com/en-us/library/ff539684.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_SetNumInputBuffers(SafeFileHandle hidDeviceObject, Int32 numberBuffers);

        // http://msdn.microsoft.com/en-us/library/ff539687.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_SetOutputReport(SafeFileHandle hidDeviceObject, Byte[] lpReportBuffer, Int32 reportBufferLength);

        // http://msdn.microsoft.com/en-us/library/ff539715.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr hidPointer, ref HidpCaps capabilities);

        //http://msdn.microsoft.com/en-us/library/ff539733.aspx
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetValueCaps(int reportType, byte[] valueCaps, ref int valueCapsLength, IntPtr preparsedData);

        #endregion

        /// <summary>
        ///  Flushes the input report queue of the HID class device driver
        /// </summary>
        /// 
        /// <param name="hidHandle"> a handle to a HID device</param>
        internal bool FlushQueue(SafeFileHandle hidHandle)
        {
            // Discards input reports the driver has already queued for this handle and returns the
            // HidD_FlushQueue result.
            try
            {
                return HidD_FlushQueue(hidHandle);
            }
            catch (Exception exception)
            {
                DisplayException(moduleName, exception);
                throw;
            }
        }

        /// <summary>
        /// Retrieves a structure with information about a device's capabilities.
        /// </summary>
        ///<param name="hidHandle"> a handle to a HID device</param>
        /// 
        internal void GetDeviceCapabilities(SafeFileHandle hidHandle)
        {

            // Zero means nothing was obtained. The finally block frees only a non-zero pointer, so
            // a failed HidD_GetPreparsedData leaves nothing to release.
            IntPtr preparsedData = new IntPtr();

            try
            {
                //get the preparsed data pointer for this instance
                HidD_GetPreparsedData(hidHandle, ref preparsedData);

                //to get the device capabilities 
                var result = HidP_GetCaps(preparsedData, ref capabilities);

                // The value caps array is sized from capabilities: 3 input value caps take 3 * 72
                // = 216 bytes.
                if (result != 0)
                {
                    // Get the input report value capabilities data structures that describe other data buffers
                    Int32 numValues = capabilities.NumberInputValueCaps;
                    // each HIDP_VALUE_CAPS structure takes 72 bytes
                    var valueCaps = new byte[numValues * 72];

                    // numValues goes in as the array capacity and comes back as the number of
                    // entries written.
                    HidP_GetValueCaps(HidPInput, valueCaps, ref numValues, preparsedData);
                }
            }
            catch (Exception exception)
            {
                DisplayException(moduleName, exception);
                throw;
            }
            finally
            {
                //do our cleanup in the finally-block instead of in the try-block
                if (preparsedData != IntPtr.Zero)
                {
                    //before returning a result, free the memory reserved for the preparsed data 
                    HidD_FreePreparsedData(preparsedData);
                }
            }
        }

        /// <summary>
        /// Reports how many input reports the driver buffers for this handle. On the old systems
        /// matched by IsWindows98Gold the call is skipped, and 2 is returned with success.
        /// </summary>
        internal bool GetNumberOfInputBuffers(SafeFileHandle hidDeviceObject, ref Int32 numberOfInputBuffers)
        {
            bool success;
            try
            {
                //  If the app is running under Windows 98 Gold, which doesn't support this request
                //  return a default value.

                if (!IsWindows98Gold())
                {
                    success = HidD_GetNumInputBuffers(hidDeviceObject, ref numberOfInputBuffers);
                }
                else
                {
                    numberOfInputBuffers = 2;
                    success = true;
                }

                return success;
            }
            catch (Exception exception)
            {
                DisplayException(moduleName, exception);
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever HidD_SetNumInputBuffers is called, whatever that call returned. It
        /// returns false only on the old systems where the call is skipped.
        /// </summary>
        internal bool SetNumberOfInputBuffers(SafeFileHandle hidDeviceObject, Int32 numberBuffers)
        {
            try
            {
                if (IsWindows98Gold())
                {
                    //  HidD_SetNumInputBuffers is not suported on Windows 98 Gold.
                    return false;
                }

                HidD_SetNumInputBuffers(hidDeviceObject, numberBuffers);
                return true;
            }
            catch (Exception exception)
            {
                DisplayException(moduleName, exception);
                throw;
            }
        }

        private bool IsWindows98Gold()
        {
            try
            {
                OperatingSystem osInfo = Environment.OSVersion;

                Version win98Version = new Version(4, 10, 2183);
                // Any reported version below 4.10.2183 counts. NT-based Windows reports 5.0 or
                // higher, so this is false there.
                return osInfo.Version < win98Version;
            }
            catch (Exception exception)
            {
                DisplayException(moduleName, exception);
                throw;
            }
        }

        /// <summary>
        /// Does nothing. Every catch that calls it rethrows, so exceptions still reach the caller.
        /// </summary>
        private static void DisplayException(string moduleName, Exception exception)
        {
        }

        /// <summary>
        /// Calls CloseHandle to close an open object handle. 
        /// </summary>
        /// 
        /// <param name="handle">an open object handle</param>
        /// 
        private static void CloseSafeHandle(SafeHandle handle)
        {
            // Null and invalid handles are skipped, so this can run on handles that were never
            // opened or that failed to open.
            if (handle != null && (!(handle.IsInvalid)))
            {
                handle.Close();
            }
        }

        /// <summary>
        /// Set only by the constructor and Disconnect. A failed read wait that closes the handles
        /// does not clear it.
        /// </summary>
        public Boolean Connected { get; private set; }

        public UInt16 VendorId
        {
            // Zero until HidD_GetAttributes succeeds in the constructor.
            get { return deviceAttributes.VendorID; }
        }

        public UInt16 ProductId
        {
            get { return deviceAttributes.ProductID; }
        }

        public Int16 InputReportByteLength
        {
            // Zero when the device was not matched or the capability query did not run, which
            // makes Read return false without any I/O.
            get { return capabilities.InputReportByteLength; }
        }

        public Int16 OutputReportByteLength
        {
            // Zero when the device was not matched, which makes Write skip the transfer and return
            // false.
            get { return capabilities.OutputReportByteLength; }
        }

        /// <summary>
        /// Contains the input report without a report ID byte.
        /// </summary>
        /// <returns>Buffer contents.</returns>
        public Byte[] InputReportBuffer
        {
            get { return inputReportBuffer; }
            private set { inputReportBuffer = value; }
        }

        /// <summary>
        /// Starts true and is set false only by a failed wait in
        /// InputReportViaInterruptTransfer.Read. After that, Write refuses to send.
        /// </summary>
        private bool deviceDetected = true;

        /// <summary>
        /// Provides methods for PDM2 communication with HID Class devices. For example, to open a device and its read and write handle as overlapped.
        /// </summary>
        /// <param name="devicePathName">Device path as retrieved from system.</param>
        /// <param name="vid">The Vendor ID.</param>
        /// <param name="pids">The Product IDs.</param>
        /// <param name="protocolMode">Communication Protocol mode that is used to communicate with the Pdm2 devices.</param>
        public Hid(string devicePathName, UInt16 vid, System.Collections.Generic.IEnumerable<UInt16> pids, CommunicationProtocolMode protocolMode)
        {
            communicationProtocolMode = protocolMode;

            // Throws before any handle is opened, so a bad argument leaves nothing to close.
            Validate(devicePathName: devicePathName, vid: vid, pids: pids);

            this.devicePathName = devicePathName;

            // Zero desired access lets the attribute query succeed even on devices another process
            // holds open for reading or writing.
            hidHandle = FileIO.CreateFile(
                A_FileName: devicePathName,
                A_DesiredAccess: 0,
                A_ShareMode: FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                A_SecurityAttributes: IntPtr.Zero,
                A_CreationDisposition: FileIO.OPEN_EXISTING,
                A_FlagsAndAttributes: 0,
                A_Template: 0);

            // When this open fails, Connected stays false and no other handle is created.
            if (hidHandle.IsInvalid)
            {
                //There are usages in Windows, including the operating system and applications, that obtain a device 
                //path to communicate with a device but that don’t access 
                //the device itself, so don’t request either read or write access to the device. 
                //Examples are monitoring applications and the Device Installer.
                return;
            }

            // HidD_GetAttributes requires Size to hold the structure size before the call.
            deviceAttributes.Size = Marshal.SizeOf(deviceAttributes);

            // VendorId and ProductId read the attributes filled by the call just before them, and
            // && makes that call run first.
            if (HidD_GetAttributes(hidHandle, ref deviceAttributes) && VendorId == vid && PidsContainsProductId(pids, ProductId))
            {
                //Obtain attributes for communicating with the device
                //Overwrite the device capabilities
                Connected = CreateReadAndWriteHandles();
            }
            else
            {
                //Unknown device or device with incorrect VID or PIDs:
                hidHandle.Close();
            }
        }

        /// <summary>
        /// Linear search. An empty pids collection matches nothing, so every device is rejected.
        /// </summary>
        private bool PidsContainsProductId(System.Collections.Generic.IEnumerable<ushort> pids, ushort productId)
        {
            foreach (ushort pid in pids)
            {
                if (pid == productId)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Validate(string devicePathName, ushort vid, System.Collections.Generic.IEnumerable<ushort> pids)
        {
            // An empty path is rejected with the same exception type as a null one.
            if (string.IsNullOrEmpty(devicePathName))
            {
                throw new ArgumentNullException("devicePathName");
            }

            // vid is unsigned, so this rejects only zero.
            if (vid <= 0)
            {
                throw new ArgumentNullException("vid");
            }

            if (pids == null)
            {
                throw new ArgumentNullException("pids");
            }
        }

        private bool CreateReadAndWriteHandles()
        {
            // Capabilities are read first so the report lengths are known before any read or write
            // uses them. This uses hidHandle, which needs no access rights.
            GetDeviceCapabilities(hidHandle);
            // Both handles are opened for overlapped I/O, so Read and Write can wait on an event
            // with a timeout instead of blocking.
            readHandle = FileIO.CreateFile(devicePathName, FileIO.GENERIC_READ, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, FileIO.FILE_FLAG_OVERLAPPED, 0);
            writeHandle = FileIO.CreateFile(devicePathName, FileIO.GENERIC_WRITE, FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE, IntPtr.Zero, FileIO.OPEN_EXISTING, FileIO.FILE_FLAG_OVERLAPPED, 0);

            // If either open fails, both are closed and the instance reports not connected.
            // hidHandle stays open until Disconnect.
            if (readHandle.IsInvalid || writeHandle.IsInvalid)
            {
                CloseSafeHandle(readHandle);
                CloseSafeHandle(writeHandle);
                return false;
            }

            //  Flush any waiting reports in the input buffer.
            FlushQueue(readHandle);

            return true;
        }

        public void Disconnect()
        {
            Connected = false;
            // CloseSafeHandle skips null handles, so this also works when the constructor returned
            // before the read and write handles were created.
            CloseSafeHandle(hidHandle);
            CloseSafeHandle(readHandle);
            CloseSafeHandle(writeHandle);
        }

        public bool Read(int timeout)
        {
            bool success = false;
            // A zero length means capabilities were never read, so an unmatched device returns
            // false without I/O.
            if (InputReportByteLength > 0)
            {
                // A new array is created on each call, so a buffer obtained from an earlier Read
                // keeps its contents. On timeout the new buffer stays all zeros.
                InputReportBuffer = new byte[InputReportByteLength];
                var readReport = new HidLib.Hid.InputReportViaInterruptTransfer { TimeoutMs = timeout };
                // deviceDetected is passed by reference so a failed wait marks the device lost for
                // later writes.
                readReport.Read(hidHandle: hidHandle, readHandle: readHandle, writeHandle: writeHandle, myDeviceDetected: ref deviceDetected, inputReportBuffer: ref inputReportBuffer, success: ref success);
            }
            return success;
        }

        public bool Write(byte[] data)
        {
            // writeHandle is null when the constructor stopped before CreateReadAndWriteHandles.
            // readHandle is null then too, so the next check depends on this one.
            if (!deviceDetected || writeHandle == null)
            {
                return false;
            }

            bool success = false;
            if ((!readHandle.IsInvalid) && (!writeHandle.IsInvalid) && (OutputReportByteLength > 0))
            {
                // The length comes from HIDP_CAPS and includes the leading report ID byte, so a
                // 65-byte report carries 64 bytes after it.
                var outputReportBuffer = new byte[OutputReportByteLength];
                switch (communicationProtocolMode)
                {
                    case CommunicationProtocolMode.Standard:
                        outputReportBuffer[0] = 0x00; // The first byte is the report ID
                        break;
                    case CommunicationProtocolMode.Pdm2:
                        outputReportBuffer[0] = 0x3f; // PDM2 uses the report ID byte as length byte, on idle, length 0
                        break;
                    default:
                        throw new NotImplementedException("CommunicationProtocolMode handling missing for " + Enum.GetName(typeof(CommunicationProtocolMode), communicationProtocolMode) + " in Hid.cs");
                }

                // A null data sends only the leading byte, followed by zeros.
                if (data != null)
                {
                    switch (communicationProtocolMode)
                    {
                        case CommunicationProtocolMode.Standard:
                            // CopyTo throws ArgumentException when data does not fit after the
                            // leading byte. A 65-byte report takes at most 64 data bytes here.
                            data.CopyTo(outputReportBuffer, 1);
                            break;
                        case CommunicationProtocolMode.Pdm2:
                            //To know the length, write the length as first byte of data
                            outputReportBuffer[1] = (byte)data.Length;
                            data.CopyTo(outputReportBuffer, 2);
                            break;
                        default:
                            throw new NotImplementedException("CommunicationProtocolMode handling missing for " + Enum.GetName(typeof(CommunicationProtocolMode), communicationProtocolMode) + " in Hid.cs");
                    }
                }
                var outputReport = new OutputReportViaInterruptTransfer();
                // Returns false both when the write times out and when the wait fails; the caller
                // cannot tell which.
                success = outputReport.Write(outputReportBuffer: outputReportBuffer, writeHandle: writeHandle);
            }

            return success;
        }

        /// <summary>
        /// Base for readers that fill a caller-supplied buffer and report success through ref
        /// parameters.
        /// </summary>
        internal abstract class ReportIn
        {
            internal abstract void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref Byte[] readBuffer, ref bool success);
        }

        internal class InFeatureReport : ReportIn
        {
            internal override void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref Byte[] inFeatureReportBuffer, ref bool success)
            {
                try
                {
                    // The buffer length is passed unchanged, and its first byte selects the
                    // feature report ID.
                    success = HidD_GetFeature(hidHandle, inFeatureReportBuffer, inFeatureReportBuffer.Length);
                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
            }
        }

        internal class InputReportViaControlTransfer : ReportIn
        {
            internal override void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref Byte[] inputReportBuffer, ref bool success)
            {
                try
                {
                    success = HidD_GetInputReport(hidHandle, inputReportBuffer, inputReportBuffer.Length);
                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
            }
        }

        //  Retrieves an Input report using an interrupt in transfer.
        internal class InputReportViaInterruptTransfer : ReportIn
        {
            /// <summary>
            /// Wait limit in milliseconds for a pending read. Hid.Read replaces it on every call.
            /// </summary>
            public int TimeoutMs = 500;

            internal void CancelTransfer(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, IntPtr eventObject)
            {
                try
                {
                    // The pending read is cancelled before the handles are closed. These are the
                    // same handle objects Hid holds, so afterwards the instance can no longer read
                    // or write.
                    FileIO.CancelIo(readHandle);

                    if (!(hidHandle.IsInvalid))
                    {
                        hidHandle.Close();
                    }

                    if (!(readHandle.IsInvalid))
                    {
                        readHandle.Close();
                    }

                    if (!(writeHandle.IsInvalid))
                    {
                        writeHandle.Close();
                    }
                }

                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
            }

            internal override unsafe void Read(SafeFileHandle hidHandle, SafeFileHandle readHandle, SafeFileHandle writeHandle, ref bool myDeviceDetected, ref Byte[] inputReportBuffer, ref bool success)
            {
                // All three resources start empty so the finally block can tell which ones were
                // created.
                var eventObject = IntPtr.Zero;
                NativeOverlapped* overlapped = null;
                var inputReportBufferPointer = IntPtr.Zero;

                try
                {
                    var numberOfBytesRead = 0;
                    const bool manualReset = false;
                    const bool initialState = false;

                    // Auto-reset and initially non-signalled, so only completion of this read
                    // signals it.
                    eventObject = FileIO.CreateEvent(IntPtr.Zero, manualReset, initialState, string.Empty);

                    //  The report buffer contains the report ID and report, so its length is 
                    //  one greater than the value reported by Windows in the HIDP_CAPS structure.

                    var hidOverlapped = new Overlapped(0, 0, eventObject, null);
                    // Pack pins the native OVERLAPPED so its address stays fixed while the read is
                    // pending. Overlapped.Free in the finally block releases it.
                    overlapped = hidOverlapped.Pack(null, null);

                    // An unmanaged buffer keeps a fixed address during the overlapped read, unlike
                    // a managed array.
                    inputReportBufferPointer = Marshal.AllocHGlobal(inputReportBuffer.Length);

                    //  ReadFile will not fail if no data, only a byte of zeroes is received
                    success = FileIO.ReadFile(readHandle, inputReportBufferPointer, inputReportBuffer.Length, ref numberOfBytesRead, (IntPtr)overlapped);
                    // Any false result is treated as a pending read and waited on, without
                    // checking the error code.
                    if (!success)
                    {
                        var result = FileIO.WaitForSingleObject(eventObject, TimeoutMs);
                        switch (result)
                        {
                            case FileIO.WAIT_OBJECT_0:
                                // Fills numberOfBytesRead for the completed read and tells whether
                                // it succeeded. It passes false for waiting because the event has
                                // already fired.
                                success = FileIO.GetOverlappedResult(readHandle, (IntPtr)overlapped, ref numberOfBytesRead, false);
                                break;
                            case FileIO.WAIT_TIMEOUT:
                                // Cancelled on timeout, and waited for until the cancelled read has
                                // let go of the buffer and the overlapped structure. The handles stay
                                // open, so a later Read can retry.
                                FileIO.CancelIo(readHandle);
                                FileIO.GetOverlappedResult(readHandle, (IntPtr)overlapped, ref numberOfBytesRead, true);
                                success = false;
                                Debug.WriteLine("HID Connection: ReadFile: WaitForSingleObject: WAIT_TIMEOUT");
                                break;
                            default:
                                // Any other wait result closes all handles and marks the device
                                // lost.
                                CancelTransfer(hidHandle, readHandle, writeHandle, eventObject);
                                success = false;
                                myDeviceDetected = false;
                                break;
                        }
                    }
                    if (success)
                    {
                        // Only the bytes actually read are copied, and the rest of the managed
                        // buffer stays zero.
                        Marshal.Copy(inputReportBufferPointer, inputReportBuffer, 0, numberOfBytesRead);
                    }



                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }

                finally
                {
                    //  Close the event object handle.

                    if (eventObject != IntPtr.Zero)
                    {
                        FileIO.CloseHandle(eventObject);
                    }

                    //  Free the memory allocated for the overlapped structure.

                    if (overlapped != null)
                    {
                        Overlapped.Free(overlapped);
                    }

                    // The event, the overlapped structure and this buffer are released on every
                    // path, including exceptions.
                    if (inputReportBufferPointer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(inputReportBufferPointer);
                    }
                }
            }
        }

        /// <summary>
        /// Base for writers that send a whole report buffer and return success.
        /// </summary>
        internal abstract class ReportOut
        {
            internal abstract bool Write(Byte[] reportBuffer, SafeFileHandle deviceHandle);
        }

        internal class OutFeatureReport : ReportOut
        {
            internal override bool Write(Byte[] outFeatureReportBuffer, SafeFileHandle hidHandle)
            {
                try
                {
                    return HidD_SetFeature(hidHandle, outFeatureReportBuffer, outFeatureReportBuffer.Length);
                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
            }
        }

        internal class OutputReportViaControlTransfer : ReportOut
        {
            internal override bool Write(Byte[] outputReportBuffer, SafeFileHandle hidHandle)
            {
                try
                {
                    return HidD_SetOutputReport(hidHandle, outputReportBuffer, outputReportBuffer.Length);
                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
            }
        }

        internal class OutputReportViaInterruptTransfer : ReportOut
        {
            /// <summary>
            /// Writes wait up to 2 s, four times the 500 ms read default.
            /// </summary>
            const int timeoutMs = 2000;

            internal override unsafe bool Write(Byte[] outputReportBuffer, SafeFileHandle writeHandle)
            {
                var eventObject = IntPtr.Zero;
                NativeOverlapped* overlapped = null;

                try
                {
                    var numberOfBytesWritten = 0;
                    const bool manualReset = false;
                    const bool initialState = false;

                    //  The eventObject is part of the overlapped structure. 
                    eventObject = FileIO.CreateEvent(IntPtr.Zero, manualReset, initialState, string.Empty);

                    var hidOverlapped = new Overlapped(0, 0, eventObject, null);
                    overlapped = hidOverlapped.Pack(null, null);

                    var success = FileIO.WriteFile(writeHandle, outputReportBuffer, outputReportBuffer.Length, ref numberOfBytesWritten, (IntPtr)overlapped);

                    //  The WriteFile may return immediately, reporting is as completed, having read the data into its own internal buffers,
                    //  or it may complete at a later time, having written the data to its destination buffer, or neither of it.
                    //  https://msdn.microsoft.com/en-us/library/windows/desktop/aa363343(v=vs.85).aspx

                    if (!success)
                    {  
                        //  Report when WriteFile is complete, returns WAIT_TIMEOUT otherwise after a specified time has elapsed.
                        //  https://msdn.microsoft.com/en-us/library/windows/desktop/ms687032(v=vs.85).aspx
                        var result = FileIO.WaitForSingleObject(eventObject, timeoutMs);

                        switch (result)
                        {
                            // Completion is treated as success without checking
                            // numberOfBytesWritten.
                            case FileIO.WAIT_OBJECT_0:
                                success = true;
                                break;
                            case FileIO.WAIT_TIMEOUT:
                                // The pending write is cancelled, waited for, and false is returned.
                                // The handles stay open for later writes.
                                FileIO.CancelIo(writeHandle);
                                FileIO.GetOverlappedResult(writeHandle, (IntPtr)overlapped, ref numberOfBytesWritten, true);
                                Debug.WriteLine("HID Connection: WriteFile: WaitForSingleObject: WAIT_TIMEOUT");
                                break;
                            default:
                                FileIO.CancelIo(writeHandle);
                                break;
                        }
                    }
                    return success;

                }
                catch (Exception exception)
                {
                    DisplayException(moduleName, exception);
                    throw;
                }
                finally
                {
                    if (eventObject != IntPtr.Zero)
                    {
                        FileIO.CloseHandle(eventObject);
                    }

                    //  Free the memory allocated for the overlapped structure.

                    if (overlapped != null)
                    {
                        Overlapped.Free(overlapped);
                    }
                }
            }
        }

        #region DLL structures

        //   HIDD_ATTRIBUTES  From http://msdn.microsoft.com/en-us/library/ff538715.aspx
        internal struct HiddAttributes
        {
            /// <summary>
            /// Must hold the structure size before HidD_GetAttributes is called. The constructor
            /// sets it with Marshal.SizeOf.
            /// </summary>
            internal Int32 Size; // = sizeof (struct _HIDD_ATTRIBUTES)
            internal UInt16 VendorID;
            internal UInt16 ProductID;
            internal UInt16 VersionNumber;
        }

        //   HIDP_CAPS     From http://msdn.microsoft.com/en-us/library/ff539697.aspx
        internal struct HidpCaps
        {
            /// <summary>
            /// Field order and the 17 reserved values must match the native HIDP_CAPS layout,
            /// because HidP_GetCaps fills the structure by position.
            /// </summary>
            internal Int16 Usage;
            internal Int16 UsagePage;
            internal Int16 InputReportByteLength;   //In Pdm2, this has 1 extra byte for first byte always 0 in Input report
            internal Int16 OutputReportByteLength;  //In Pdm2, this has 1 extra byte for first byte always 63, as the report ID byte is length byte on idle
            internal Int16 FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal Int16[] Reserved;
            internal Int16 NumberLinkCollectionNodes;
            internal Int16 NumberInputButtonCaps;
            internal Int16 NumberInputValueCaps;
            internal Int16 NumberInputDataIndices;
            internal Int16 NumberOutputButtonCaps;
            internal Int16 NumberOutputValueCaps;
            internal Int16 NumberOutputDataIndices;
            internal Int16 NumberFeatureButtonCaps;
            internal Int16 NumberFeatureValueCaps;
            internal Int16 NumberFeatureDataIndices;
        }

        #endregion
    }
}
