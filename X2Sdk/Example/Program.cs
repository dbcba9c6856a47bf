/*
 * Runs a console walkthrough of one base unit. The first argument picks a finder that returns an
 * ISdkConnection, and a BaseUnit wraps it. The program then blocks on TaskCompletionSource objects
 * that the unit's events complete, and in turn prints identity, firmware, sensor settings and
 * stored sessions, listens for live measurements, stores one and disconnects. The one dispatcher
 * created at start goes to the search, to OnThread and to Open. Every wait goes through Wait, so
 * any step can end in a TimeoutException after 10 s, which the catch turns into exit code 1.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Discovery;
using X2Sdk.Interfaces;
using X2Sdk.Models;
using X2Sdk.Utils;

namespace X2Sdk.Example
{
    /// <summary>
    /// Connects to one X2 base unit over the link of the first argument (http, usb or bt), prints
    /// what it holds and the live measurements made within the seconds of the second argument
    /// (10 by default), stores the last one and disconnects.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the link is http and the listening time is 10 s; "usb" alone gives
            // usb and 10 s.
            string link = args.Length > 0 ? args[0] : "http";
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 10;
            // Connections and connection managers raise their events through this dispatcher.
            Dispatcher dispatcher = DispatcherHelper.CreateDispatcher();
            // Declared outside the try so the catch can disconnect a unit built before the
            // failure; it is still null when the search itself fails.
            BaseUnit unit = null;
            try
            {
                // Any other first argument throws the usage ArgumentException inside the try, so
                // it is printed as an error and Main returns 1.
                ISdkConnection connection = link == "http" ? FindHttp(dispatcher) : link == "usb" ? FindUsb(dispatcher)
                    : link == "bt" ? FindBt(dispatcher) : throw new ArgumentException("Usage: X2Example.exe http|usb|bt [seconds]");
                Console.WriteLine("Opening {0}", connection.Address);
                unit = new BaseUnit(connection);
                // TrySetResult keeps a repeated Initialized or SensorConnected from throwing, so
                // only the first sensor reported is kept.
                var initialized = new TaskCompletionSource<bool>();
                var connected = new TaskCompletionSource<Sensor>();
                // The handlers are attached before connection.Open, so events raised while opening
                // already have handlers.
                unit.Initialized += () => initialized.TrySetResult(true);
                unit.SensorConnected += s => connected.TrySetResult(s);
                unit.MeasurementReceived += m => Console.WriteLine("Live measurement {0}: {1}", m.Id, Items(m));
                connection.Open(dispatcher);
                Wait(initialized, "the base unit to initialize");
                Console.WriteLine("Identity: {0}, serial number {1}, article {2}", unit.Identity.Name, unit.Identity.SerialNumber, unit.Identity.ArticleNumber);
                Console.WriteLine("Firmware: {0} {1}, PC interface generation {2}", unit.Firmware.Name, unit.Firmware.VersionName, unit.Firmware.PcInterfaceGeneration);

                // The SensorConnected handler may already have completed this source during
                // initialization, in which case the wait returns at once.
                Sensor sensor = Wait(connected, "a sensor");
                Console.WriteLine("Sensor: {0} ({1}), {2}, {3}", sensor.Name, sensor.Key, sensor.Type, sensor.Status);
                SensorSettings settings = unit.SensorSettings;
                settings.BooleanSettings.ToList().ForEach(b => Console.WriteLine("  {0}: {1}", b.Name, b.Value));
                settings.EnumSettings.ToList().ForEach(e => Console.WriteLine("  {0}: {1}", e.Name, e.Value.Name));
                settings.RangeSettings.ToList().ForEach(r => Console.WriteLine("  {0}: {1} {2} ({3} to {4})", r.Name, r.Value, r.Unit, r.Min, r.Max));
                RangeSetting range = settings.RangeSettings.FirstOrDefault();
                if (range != null)
                {
                    // Steps the first range setting up by Step and wraps to Min past Max; for
                    // example, Value 9, Step 2 and Max 10 give Min.
                    range.Value = range.Value + range.Step > range.Max ? range.Min : range.Value + range.Step;
                    // The changed object is assigned back through the SensorSettings setter, and
                    // the value is then read again through the getter by the setting's key.
                    unit.SensorSettings = settings;
                    Console.WriteLine("Changed {0}, read back: {1} {2}", range.Name, unit.SensorSettings.RangeSetting(range.Key).Value, range.Unit);
                }

                // Only the first session's measurements are read, each by session key and
                // measurement id.
                SessionList sessions = unit.ReadSessionList();
                sessions.ToList().ForEach(s => Console.WriteLine("Session {0} of {1}", s.Key, s.Value));
                if (sessions.Count > 0)
                {
                    string first = sessions[0].Key;
                    unit.ReadSession(first).Measurements.ToList().ForEach(id => Console.WriteLine("  Measurement {0}: {1}", id, Items(unit.ReadMeasurement(first, id))));
                }

                Console.WriteLine("Listening for live measurements for {0} s", seconds);
                // Live measurements are printed by the MeasurementReceived handler while this
                // thread sleeps.
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                Console.WriteLine("StoreMeasurement: {0}", unit.StoreMeasurement());
                unit.Disconnect();
                Console.WriteLine("Disconnected");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: {0}", e.Message);
                // An open connection's threads would keep the program running.
                unit?.Disconnect();
                return 1;
            }
        }

        /// <summary>
        /// Takes the first unit the search reports. With none, FirstOrDefault gives null, which
        /// becomes the "No base unit found" exception. The cast to HttpDiscoveredBaseUnit is what
        /// gives access to Address.
        /// </summary>
        private static ISdkConnection FindHttp(Dispatcher dispatcher)
        {
            var discovery = new HttpBaseUnitDiscovery();
            var finished = new TaskCompletionSource<IDiscoveredBaseUnit>();
            discovery.SearchFinished += units => finished.TrySetResult(units.FirstOrDefault());
            discovery.StartSearch(dispatcher);
            var found = (HttpDiscoveredBaseUnit)Wait(finished, "the network search");
            return found != null ? new HttpSdkConnection(found.Address) : throw new Exception("No base unit found on the network.");
        }

        private static ISdkConnection FindUsb(Dispatcher dispatcher)
        {
            // Subscribes first and then offers the connections already present, so a unit present
            // before or appearing after the call completes the source; TrySetResult keeps the
            // first.
            UsbConnectionManager manager = OnThread(dispatcher, () => UsbConnectionManager.Instance);
            var available = new TaskCompletionSource<UsbSdkConnection>();
            manager.ConnectionAvailable += c => available.TrySetResult(c);
            manager.AvailableConnections.ToList().ForEach(c => available.TrySetResult(c));
            return Wait(available, "a USB base unit");
        }

        private static ISdkConnection FindBt(Dispatcher dispatcher)
        {
            // Starts Bluetooth and a scan, and takes the first name listed when the search
            // finishes. It then asks for a connection to it and waits for ConnectionAvailable. A
            // BtFailed event completes that second wait with an exception.
            BtConnectionManager manager = OnThread(dispatcher, () => BtConnectionManager.Instance);
            var found = new TaskCompletionSource<string>();
            var available = new TaskCompletionSource<UsbSdkConnection>();
            manager.SearchFinished += () => manager.BaseUnitNames.ForEach(name => found.TrySetResult(name));
            manager.ConnectionAvailable += c => available.TrySetResult(c);
            manager.BtFailed += (message, e) => available.TrySetException(new Exception(message, e));
            manager.StartBt();
            manager.StartScan();
            string name = Wait(found, "a Bluetooth base unit");
            return manager.TryCreateConnection(name) ? Wait(available, "the Bluetooth connection") : throw new Exception("Cannot connect to " + name + ".");
        }

        // The managers raise their events on the dispatcher of the thread that first touches them.
        private static T OnThread<T>(Dispatcher dispatcher, Func<T> get)
        {
            // Runs get on the dispatcher thread and blocks this thread until that thread has
            // produced the manager.
            var done = new TaskCompletionSource<T>();
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => done.SetResult(get())));
            return Wait(done, "the dispatcher");
        }

        /// <summary>
        /// Joins each item as its name plus its scaled value, or its error text when HasError;
        /// items A with value 2 and B with an error give "A 2, B" followed by the error text.
        /// </summary>
        private static string Items(Measurement measurement) =>
            string.Join(", ", measurement.Items.Select(i => i.Name + " " + (i.HasError ? i.Error.Text : i.ScaledValue.ToString())));

        // The task's result or exception, or a TimeoutException after 10 s.
        private static T Wait<T>(TaskCompletionSource<T> done, string what)
        {
            // WaitAny returns -1 on timeout. Otherwise GetAwaiter().GetResult() rethrows the
            // stored exception itself rather than an AggregateException, so its message reaches
            // the catch in Main.
            return Task.WaitAny(new Task[] { done.Task }, 10000) < 0 ? throw new TimeoutException("Timed out waiting for " + what + ".") : done.Task.GetAwaiter().GetResult();
        }
    }
}
