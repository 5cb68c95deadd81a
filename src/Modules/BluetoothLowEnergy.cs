/*
 * Exposes a React Native module that drives a serial BLE dongle through BGLib. It finds the
 * dongle's COM port via WMI, opens the port, feeds every received byte to bglib.Parse, and turns
 * the resulting BGLib events into promise results for JavaScript. Each command method builds an Rx
 * chain over the matching BGLib event, passes a BGLib command to BGSendCommand, and awaits the
 * first, last or buffered event. A static semaphore lets one command run at a time, and discovery
 * shares a flag with onAutoDisconnect so that method can free the slot while discovery waits. The
 * expected order is openingPort, scan, connectToDevice, discoverAllServicesAndCharacteristics,
 * then reads, writes or monitoring with the device object returned by discovery, whose service map
 * later calls search for handles.
 */
using Bluegiga;
using Bluegiga.BLE.Events.ATTClient;
using Bluegiga.BLE.Events.Connection;
using Bluegiga.BLE.Events.GAP;
using Bluegiga.BLE.Responses.GAP;
using Newtonsoft.Json.Linq;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Management;
using System.ComponentModel;

namespace galtaFen.Modules
{
    // Specification of BluetoothLowEnergy Device Status Events
    public class BluetoothLowEnergy : ReactContextNativeModuleBase, ILifecycleEventListener
    {
        /// <summary>
        /// Used as seconds by connectToDevice and writeCharacteristicWithoutResponseForService;
        /// readCharacteristicForService uses 180 milliseconds instead.
        /// </summary>
        const int DEFAULT_TIMEOUT = 180; // Device Timeout

        /// <summary>
        /// Owns the SerialPort created in OpenPort; a new container is made each time a port is
        /// opened.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Null whenever no port is open: OpenPort creates it only while null and ClosePort resets
        /// it, so openingPort must run before any command method.
        /// </summary>
        private SerialPort serialAPI = null;
        /// <summary>
        /// Holds the delegate attached to DataReceived so ClosePort and
        /// monitorCharacteristicForService can detach it.
        /// </summary>
        private SerialDataReceivedEventHandler serialDataHandler = null;
        /// <summary>
        /// Kept so ClosePort can remove this lambda from bglib; without that, each reopen would add
        /// another handler and emit duplicate disconnectDevice events.
        /// </summary>
        private DisconnectedEventHandler disconnectedHandler = null;

        /// <summary>
        /// One parser and command builder for the module's whole life; the BGLib events awaited
        /// below come from its Parse calls on the serial receive thread.
        /// </summary>
        private BGLib bglib = new BGLib();

        /// <summary>
        /// Static, so all module instances share one slot: at most one BGLib command and its
        /// response wait run at a time, keeping responses of different commands apart on the shared
        /// event streams.
        /// </summary>
        static SemaphoreSlim commandSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set while discoverAllServicesAndCharacteristics holds the command slot, the one wait with
        /// no time limit, so onAutoDisconnect frees the slot only from a discovery left waiting.
        /// </summary>
        static bool discoveryHoldsSemaphore = false;

        /// <summary>
        /// Set true only when discovery finds at least one service; cleared by
        /// cancelDeviceConnection, an empty discovery and CloseConnections, and read by
        /// onAutoDisconnect.
        /// </summary>
        private bool m_deviceIsConnected = false;

        public BluetoothLowEnergy(ReactContext reactContext)
            : base(reactContext)
        {
        }

        /// <summary>
        /// Name under which JavaScript reaches this module.
        /// </summary>
        public override string Name
        {
            get
            {
                return "BluetoothLowEnergy";
            }
        }


        // Method to check connect device
        private string GetDeviceCOMPort()
        {
            // Stays null when no matching dongle, or no "(COM" part in its name, is found;
            // usbDongleCheck and OpenPort treat null as no device.
            string ComPort = null;

            // Get all identifier of DataLogger
            using (var search = new ManagementObjectSearcher(@"SELECT * FROM  Win32_PnPEntity"))
            {
                // Lists every Plug and Play entity via WMI; matching below is done on each
                // entity's ToString text.
                var entities = search.Get().Cast<ManagementBaseObject>().ToList();

                // Takes the first entity whose text holds either of two USB vendor/product ID
                // patterns; if several match, only the first enumerated is used.
                var dongleEntity = entities.Where(n => n.ToString().Contains(@"VID_0C48&PID_0057") || n.ToString().Contains(@"VID_0C48&PID_0055"))
                    .FirstOrDefault();

                if (dongleEntity != null)
                {
                    // The PID_0057 variant switches bglib to packet mode, so any call of this
                    // method, including the one in usbDongleCheck, changes bglib's mode for all
                    // later traffic.
                    if (dongleEntity.ToString().Contains(@"VID_0C48&PID_0057"))
                    {
                        bglib.SetPacketMode(true);
                    }

                    var obFullName = (string)dongleEntity.GetPropertyValue(@"Name");

                    // Only the first "(COM" occurrence counts; a name without it leaves ComPort
                    // null.
                    var start = obFullName.IndexOf(@"(COM");

                    if (start >= 0)
                    {
                        // Example: for a Name of "USB Serial Device (COM5)", Substring(start) is
                        // "(COM5)", end is 5, and Substring(start + 1, 4) yields "COM5".
                        var end = obFullName.Substring(start).IndexOf(@")");

                        if (end >= 0)
                            ComPort = obFullName.Substring(start + 1, end - 1);
                    }
                }
            }

            return ComPort;
        }

        private void OpenPort()
        {
            // Checked first so nothing is created when no dongle is attached; a second call while
            // a port is open does nothing.
            var comPort = GetDeviceCOMPort();

            if (serialAPI == null && !String.IsNullOrEmpty(comPort))
            {
                components = new Container();

                serialAPI = new SerialPort(components);

                serialDataHandler = DataReceivedHandler;

                // Hardware RTS/CTS flow control, with 115200 baud, 8 data bits, no parity and one
                // stop bit set below.
                serialAPI.Handshake = System.IO.Ports.Handshake.RequestToSend;

                serialAPI.BaudRate = 115200;

                // Queries WMI again for the port name rather than reusing comPort.
                serialAPI.PortName = GetDeviceCOMPort();

                serialAPI.DataBits = 8;

                serialAPI.StopBits = System.IO.Ports.StopBits.One;

                serialAPI.Parity = System.IO.Ports.Parity.None;

                // Attached before Open, so the handler is in place for the first bytes received.
                serialAPI.DataReceived += serialDataHandler;
                serialAPI.Open();

                // Forwards each BGLib disconnect event to JavaScript as a "disconnectDevice" event
                // carrying the connection handle and reason; it runs on the serial receive thread.
                disconnectedHandler = new DisconnectedEventHandler((object sender, DisconnectedEventArgs e) =>
                {
                    var data = new DeviceDisconnectedEventArguments()
                    {
                        connectionHandle = e.connection,
                        reason = e.reason
                    };

                    Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("disconnectDevice", JObject.FromObject(data));
                });

                bglib.BLEEventConnectionDisconnected += disconnectedHandler;
            }
        }

        private void ClosePort()
        {
            // Does nothing if no port is open; otherwise both handlers are detached before closing
            // so no further bytes reach bglib and no disconnect events are emitted.
            if (serialAPI != null)
            {
                bglib.BLEEventConnectionDisconnected -= disconnectedHandler;

                serialAPI.DataReceived -= serialDataHandler;

                serialDataHandler = null;

                serialAPI.Close();
                serialAPI.Dispose();

                // Reset so the next OpenPort call creates a fresh port.
                serialAPI = null;
            }
        }



        // get Hexadecimal string from array byte
        private string ByteArrayToHexString(byte[] ba, char? separator)
        {
            // Formats each byte as two hex digits and upper-cases the result: {0x0a, 0xff} with
            // ':' gives "0A:FF", and a null separator joins the pairs directly as "0AFF".
            return string.Join(separator.ToString(), ba.Select(b => string.Format("{0:x2}", b))).ToUpper();
        }

        /// <summary>
        /// Reverses ByteArrayToHexString: "0A:FF" with ':' splits into {0x0A, 0xFF}; without a
        /// separator the string is read two characters at a time, so it must have even length or
        /// the last Substring throws.
        /// </summary>
        private byte[] HexStringToByteArray(string hex, char? separator)
        {
            if (separator != null)
            {
                return hex.Split(separator.Value).Select(h => Convert.ToByte(h, 16)).ToArray();
            }
            else
            {
                return Enumerable.Range(0, hex.Length)
                                 .Where(x => x % 2 == 0)
                                 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                                 .ToArray();
            }
        }

        /// <summary>
        /// Runs on the SerialPort's event thread, reads only the bytes available at this moment,
        /// and hands them one at a time to bglib.Parse in arrival order.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;

            var buffer = new byte[sp.BytesToRead];

            sp.Read(buffer, 0, buffer.Length);

            foreach (var item in buffer)
            {
                bglib.Parse(item);
            }
        }

        // Verify USB device available
        [ReactMethod]
        public async void usbDongleCheck(IPromise promise)
        {
            // Get all identifier of USB device with template
            var ComPort = GetDeviceCOMPort();

            // Only reports whether a dongle's COM port can be found and does not open it; a
            // missing dongle rejects with a NullReferenceException carrying a message, a found one
            // resolves with null.
            if (ComPort == null)
            {
                // Return Error with not found device
                promise.Reject(new NullReferenceException("Device not available"));
            }
            else
            {
                // Return success with available device
                promise.Resolve(null);
            }
        }

        /// <summary>
        /// Returns nothing to JavaScript and does nothing when no dongle is found or a port is
        /// already open.
        /// </summary>
        [ReactMethod]
        public void openingPort() => OpenPort();

        /// <summary>
        /// Collects advertising reports for the given number of seconds and resolves with one entry
        /// per address.
        /// </summary>
        [ReactMethod]
        public async void scan(int seconds, IPromise promise)
        {
            // Dictionary to store result devices
            Dictionary<string, Device> devices = new Dictionary<string, Device>();

            // Released in the finally block, after the end-procedure step.
            await commandSemaphore.WaitAsync();

            Exception exception = null;
            try
            {
                try
                {
                    // Create observable wich expire timeout and scan command
                    var scanObservable = Observable.Interval(TimeSpan.FromSeconds(seconds)).Take(1);

                    // Sends the discover command and records each scan response until
                    // scanObservable emits once after the given seconds, which makes TakeUntil
                    // complete the stream. If no response arrives in that time, awaiting the empty
                    // sequence throws InvalidOperationException, which the catch below absorbs.
                    await Observable.FromEventPattern<ScanResponseEventHandler, ScanResponseEventArgs>(
                        h => bglib.BLEEventGAPScanResponse += h,
                        h => bglib.BLEEventGAPScanResponse -= h
                    )
                    .BGSendCommand(bglib, serialAPI, bglib.BLECommandGAPDiscover(1))
                    .Do(
                        x =>
                        {
                            var e = x.EventArgs;

                            // This colon-separated id is both the dictionary key and the address
                            // connectToDevice parses back into bytes.
                            var id = ByteArrayToHexString(e.sender, ':');
                            var device = new Device
                            {
                                rssi = e.rssi,
                                packetType = (sbyte)e.packet_type,
                                id = id,
                                addressType = (sbyte)e.address_type,
                                bond = (sbyte)e.bond
                            };

                            List<byte[]> datas = new List<byte[]>();

                            byte[] d = new byte[0];

                            int numberBytes = 0;
                            int startByte = 0;
                            // Walks the advertising data as length-prefixed records: a length
                            // byte, then that many bytes starting with a type byte. Example: {5,
                            // 9, 0x41, 0x42, 0x43, 0x44} sets numberBytes 5 and startByte 1, fills
                            // d[0..4], and since d[0] is 9 the name becomes "ABCD". A zero length
                            // byte leaves numberBytes at 0, so the next byte is read as a new
                            // length.
                            for (int index = 0; index < e.data.Length; index++)
                            {
                                if (numberBytes == 0)
                                {
                                    numberBytes = e.data[index];
                                    d = new byte[e.data[index]];
                                    startByte = index + 1;
                                }
                                else
                                {
                                    d[index - startByte] = e.data[index];
                                    numberBytes--;

                                    if (numberBytes == 0)
                                    {
                                        // Only records whose type byte is 9 set localName; all
                                        // other types are skipped.
                                        if (d[0] == 9)
                                        {
                                            try
                                            {
                                                device.localName = Encoding.UTF8.GetString(d.Skip(1).ToArray());
                                            }
                                            catch (Exception)
                                            {
                                                device.localName = "";
                                            }
                                        }
                                    }
                                }
                            }

                            // Indexer assignment, so a later report for the same address replaces
                            // the earlier one instead of throwing.
                            devices[id] = device;
                        }
                    )
                    .TakeUntil(scanObservable);// Limit result with timeout
                }
                catch (Exception e)
                {
                    // Errors, including an empty scan, are only stored; the finally block still
                    // runs and the promise resolves with whatever was collected.
                    exception = e;
                }
            }
            finally
            {
                // Wait stop procedure for free command
                await Observable.FromEventPattern<EndProcedureEventHandler, EndProcedureEventArgs>(
                        h => bglib.BLEResponseGAPEndProcedure += h,
                        h => bglib.BLEResponseGAPEndProcedure -= h
                    )
                    .BGSendCommand(bglib, serialAPI, bglib.BLECommandGAPEndProcedure())
                    .Buffer(TimeSpan.FromSeconds(1), 1)
                    .Take(1);

                // Free semaphore
                commandSemaphore.Release();
            }

            // Resolves even when scanning failed, possibly with an empty array.
            promise.Resolve(JArray.FromObject(devices.Values.ToArray()));
        }

        [ReactMethod]
        public async void connectToDevice(JObject device, IPromise promise)
        {
            if (device is null)
            {
                promise.Reject(new ArgumentNullException(nameof(device)));

                return;
            }

            // Convert object device
            Device finalDevice = device.ToObject<Device>();

            // The id must be the colon-separated form produced by scan; the address bytes keep
            // that order.
            var addr = HexStringToByteArray(finalDevice.id, ':');

            await commandSemaphore.WaitAsync();

            try
            {
                // Sends a direct connect with the scanned address type and fixed parameters, takes
                // the first connection status event, and stores its connection handle in the
                // returned device object; every later command uses that handle.
                await Observable.FromEventPattern<StatusEventHandler, StatusEventArgs>(
                    h => bglib.BLEEventConnectionStatus += h,
                    h => bglib.BLEEventConnectionStatus -= h
                )
                .BGSendCommand(bglib, serialAPI, bglib.BLECommandGAPConnectDirect(addr, (byte)finalDevice.addressType, 32, 48, 256, 0))
                .Do(x =>
                {
                    finalDevice.connectionHandle = x.EventArgs.connection;
                })
                .Timeout(TimeSpan.FromSeconds(DEFAULT_TIMEOUT))
                .Take(1);

                promise.Resolve(JObject.FromObject(finalDevice));
            }
            catch (TimeoutException)
            {
                // Only a timeout becomes a rejection here; the slot is released in either case.
                promise.Reject(new TimeoutException());
            }
            finally
            {
                commandSemaphore.Release();
            }
        }

        [ReactMethod]
        public async void cancelDeviceConnection(JObject device, IPromise promise)
        {
            // Without a stored connection handle nothing is sent, but the connected flag is still
            // cleared and the promise resolves.
            Device finalDevice = device.ToObject<Device>();

            if (finalDevice.connectionHandle != null)
            {
                // Get semaphore
                await commandSemaphore.WaitAsync();

                try
                {
                    // Waits at most two seconds for a status event after the disconnect: Buffer
                    // emits after one event or two seconds, whichever comes first.
                    await Observable.FromEventPattern<StatusEventHandler, StatusEventArgs>(
                        h => bglib.BLEEventConnectionStatus += h,
                        h => bglib.BLEEventConnectionStatus -= h
                    )
                    .BGSendCommand(bglib, serialAPI, bglib.BLECommandConnectionDisconnect((byte)finalDevice.connectionHandle))
                    .Buffer(TimeSpan.FromSeconds(2), 1)
                    .Take(1);
                }
                finally
                {
                    commandSemaphore.Release();
                }
            }

            m_deviceIsConnected = false;

            promise.Resolve(null);
        }

        /// <summary>
        /// Lets JavaScript free the command slot when the device is not marked connected and a
        /// discovery still holds it, since discovery's waits have no time limit.
        /// </summary>
        [ReactMethod]
        public void onAutoDisconnect(IPromise promise)
        {
            // Verify device connection not correct
            if (!m_deviceIsConnected)
            {
                // Verify that the Semaphore is being triggered to release memory in the previous function
                if (discoveryHoldsSemaphore && commandSemaphore.CurrentCount == 0)
                {
                    // Clearing the flag stops a second call from releasing again; discovery's own
                    // finally releases only if CurrentCount is still 0.
                    discoveryHoldsSemaphore = false;

                    // Release semaphore for clean memory
                    commandSemaphore.Release();
                }
            }

            // Resolves whether or not anything was released.
            promise.Resolve(null);
        }


        // Command to connect to device and get all service and characteristic UUID with handle.
        [ReactMethod]
        public async void discoverAllServicesAndCharacteristics(JObject device, IPromise promise)
        {
            // Needs the device object from connectToDevice, whose connectionHandle is cast to byte
            // for each command.
            Device finalDevice = device.ToObject<Device>();

            await commandSemaphore.WaitAsync();

            // Set right after taking the slot so onAutoDisconnect can tell this untimed wait from
            // the others.
            discoveryHoldsSemaphore = true;

            try
            {
                // Reads service groups over the whole handle range 1 to 65535 and stores each
                // start and end handle under its UUID, reversed before formatting, so bytes {0x0F,
                // 0x18} become "180F". The chain then waits through BGWaitForProcedureCompleted
                // with no Timeout applied.
                await Observable
                .FromEventPattern<GroupFoundEventHandler, GroupFoundEventArgs>(
                    h => bglib.BLEEventATTClientGroupFound += h,
                    h => bglib.BLEEventATTClientGroupFound -= h
                )
                .BGSendCommand(bglib, serialAPI, bglib.BLECommandATTClientReadByGroupType((byte)finalDevice.connectionHandle, 1, 65535, new byte[] { 0x00, 0x28 }))
                .Do(x => finalDevice.servicesInfo[ByteArrayToHexString(x.EventArgs.uuid.Reverse().ToArray(), null)] = new ServiceInfo { start = x.EventArgs.start, end = x.EventArgs.end })
                .BGWaitForProcedureCompleted(bglib);

                // Runs one find-information procedure per service, in turn, over that service's
                // handle range, adding each attribute found as a characteristic with its
                // reversed-hex UUID and handle. Only each service's list changes, not the
                // dictionary's keys, so enumerating Keys stays valid.
                foreach (var serviceKey in finalDevice.servicesInfo.Keys)
                {
                    await Observable
                        .FromEventPattern<FindInformationFoundEventHandler, FindInformationFoundEventArgs>(
                            h => bglib.BLEEventATTClientFindInformationFound += h,
                            h => bglib.BLEEventATTClientFindInformationFound -= h
                        )
                        .BGSendCommand(
                            bglib,
                            serialAPI,
                            bglib.BLECommandATTClientFindInformation((byte)finalDevice.connectionHandle,
                                                                    finalDevice.servicesInfo[serviceKey].start,
                                                                    finalDevice.servicesInfo[serviceKey].end))
                        .Where(x => x.EventArgs.connection == finalDevice.connectionHandle)
                        .Do(x => finalDevice.servicesInfo[serviceKey].characteristics.Add(new KeyValuePair<string, Characteristic>(ByteArrayToHexString(x.EventArgs.uuid.Reverse().ToArray(), null),
                            new Characteristic
                            {
                                attributeHandle = x.EventArgs.chrhandle
                            })))
                        .BGWaitForProcedureCompleted(bglib);
                }
            }
            finally
            {
                // Released only while the slot is still taken, since onAutoDisconnect may already
                // have released it during the wait.
                discoveryHoldsSemaphore = false;

                if (commandSemaphore.CurrentCount == 0)
                    commandSemaphore.Release();
            }

            // Success means at least one service was found; an empty map is reported as a
            // TimeoutException and marks the device not connected.
            if (finalDevice.servicesInfo.Count > 0)
            {
                m_deviceIsConnected = true;

                promise.Resolve(JObject.FromObject(finalDevice));
            }
            else
            {
                m_deviceIsConnected = false;

                promise.Reject(new TimeoutException());
            }
        }

        [ReactMethod]
        public async void readCharacteristicForService(JObject device, string serviceIdentifier, string characteristicUUID, IPromise promise)
        {
            // The JSON passed in must carry the service map from discovery for this lookup to find
            // anything.
            Device finalDevice = device.ToObject<Device>();

            Characteristic characteristic = finalDevice.GetCharacteristic(serviceIdentifier, characteristicUUID);

            if (characteristic is null)
            {
                promise.Reject(new KeyNotFoundException("Service or characteristic not found for this device."));

                return;
            }

            ushort chrhandle = characteristic.attributeHandle;

            await commandSemaphore.WaitAsync();

            try
            {
                // Reads by handle and takes the first attribute-value event for that handle with
                // type 0, storing its bytes in characteristic.value. Timeout sits before Where, so
                // it fires when no attribute-value event for any handle arrives within 180
                // milliseconds.
                characteristic.value = await Observable
                    .FromEventPattern<AttributeValueEventHandler, AttributeValueEventArgs>(
                        h => bglib.BLEEventATTClientAttributeValue += h,
                        h => bglib.BLEEventATTClientAttributeValue -= h
                    )
                    .BGSendCommand(bglib, serialAPI, bglib.BLECommandATTClientReadByHandle((byte)finalDevice.connectionHandle, chrhandle))
                    .Timeout(TimeSpan.FromMilliseconds(180))
                    .Where(x => x.EventArgs.atthandle == chrhandle && x.EventArgs.type == 0)
                    .Take(1)
                    .Select(x => x.EventArgs.value);

                // Carries both the device and the characteristic with its newly read value.
                var charResult = new CharacteristicResponse { device = finalDevice, characteristic = characteristic };

                promise.Resolve(JObject.FromObject(charResult));
            }
            catch (TimeoutException)
            {
                promise.Reject(new TimeoutException(string.Format("Unable to read value for characteristic {0} (service {1}).", characteristicUUID, serviceIdentifier)));
            }
            finally
            {
                commandSemaphore.Release();
            }
        }

        [ReactMethod]
        public async void writeCharacteristicWithoutResponseForService(JObject device, string serviceIdentifier, string characteristicUUID, byte[] value, IPromise promise)
        {
            Device finalDevice = device.ToObject<Device>();

            // A missing service or characteristic rejects before the command slot is taken.
            ushort? chrhandle = finalDevice.GetCharacteristicHandle(serviceIdentifier, characteristicUUID);

            if (!chrhandle.HasValue)
            {
                promise.Reject(new KeyNotFoundException("Service or characteristic not found for this device."));

                return;
            }

            await commandSemaphore.WaitAsync();

            try
            {
                // Writes the value to the handle and resolves on the first procedure-completed
                // event for this connection, waiting up to DEFAULT_TIMEOUT seconds.
                await Observable
                    .FromEventPattern<ProcedureCompletedEventHandler, ProcedureCompletedEventArgs>(
                            h => bglib.BLEEventATTClientProcedureCompleted += h,
                            h => bglib.BLEEventATTClientProcedureCompleted -= h
                        )
                    .BGSendCommand(bglib, serialAPI, bglib.BLECommandATTClientAttributeWrite((byte)finalDevice.connectionHandle, (ushort)chrhandle, value))
                    .Where(x => x.EventArgs.connection == finalDevice.connectionHandle)
                    .Timeout(TimeSpan.FromSeconds(DEFAULT_TIMEOUT))
                    .Take(1);

                promise.Resolve(null);
            }
            catch (TimeoutException)
            {
                promise.Reject(new TimeoutException());
            }
            finally
            {
                commandSemaphore.Release();
            }
        }
        
        [ReactMethod]
        public async void monitorCharacteristicForService(JObject device, string serviceIdentifier, string characteristicUUID, bool indicate, IPromise promise)
        {
            Device finalDevice = device.ToObject<Device>();

            Characteristic chr = finalDevice.GetCharacteristic(serviceIdentifier, characteristicUUID);

            if (chr is null)
            {
                promise.Reject(new KeyNotFoundException("Service or characteristic not found for this device."));
                return;
            }

            ushort chrhandle = chr.attributeHandle;
            // The handle that receives the enable value below; it is cast to ushort when building
            // the command.
            ushort? cccHandle = finalDevice.GetCharacteristicCCCHandle(serviceIdentifier, characteristicUUID);

            byte[] value;

            // Two-byte values, low byte first: 0x0001 when indicate is false and 0x0002 when true,
            // the GATT notification and indication settings; the same flag picks the event type
            // accepted below.
            if (!indicate)
                value = bglib.BLECommandATTClientAttributeWrite((byte)finalDevice.connectionHandle, (ushort)cccHandle, new byte[] { 0x01, 0x00 });
            else
                value = bglib.BLECommandATTClientAttributeWrite((byte)finalDevice.connectionHandle, (ushort)cccHandle, new byte[] { 0x02, 0x00 });

            // Detaching before attaching keeps a single prior subscription of DataReceivedHandler
            // from being doubled, so bytes are not parsed twice.
            serialAPI.DataReceived -= serialDataHandler;
            serialDataHandler = DataReceivedHandler;
            serialAPI.DataReceived += serialDataHandler;

            await commandSemaphore.WaitAsync();

            try
            {
                // Waits at most one second for procedure completion, then frees the slot before
                // the value wait so other commands can run meanwhile.
                await Observable.FromEventPattern<ProcedureCompletedEventHandler, ProcedureCompletedEventArgs>(h => bglib.BLEEventATTClientProcedureCompleted += h, h => bglib.BLEEventATTClientProcedureCompleted -= h)
                .BGSendCommand(bglib, serialAPI, value)
                .Buffer(TimeSpan.FromSeconds(1), 1)
                .Take(1);
            }
            finally
            {
                commandSemaphore.Release();
            }

            // Waits with no time limit, outside the command slot, for the first value event from
            // this connection and handle whose type fits the mode: 0x01 without indicate, 0x02
            // with it. Only that first value is returned; later updates are not forwarded.
            await Observable
                    .FromEventPattern<AttributeValueEventHandler, AttributeValueEventArgs>(
                        h => bglib.BLEEventATTClientAttributeValue += h,
                        h => bglib.BLEEventATTClientAttributeValue -= h
                    )
                    .Where(x => x.EventArgs.connection == finalDevice.connectionHandle && x.EventArgs.atthandle == chrhandle && ((indicate && x.EventArgs.type == 0x02) || (!indicate && x.EventArgs.type == 0x01)))
                    .Do(x =>
                    {
                        chr.value = x.EventArgs.value;
                    })
                    .Take(1);

            CharacteristicResponse charResult = new CharacteristicResponse { device = finalDevice, characteristic = chr };

            promise.Resolve(JObject.FromObject(charResult));
        }

        /// <summary>
        /// Sends a disconnect for connection handles 0 through 6 in turn, each waiting at most one
        /// second, then clears the connected flag and closes the port.
        /// </summary>
        private async void CloseConnections()
        {
            await commandSemaphore.WaitAsync();

            try
            {
                for (byte connection = 0; connection < 7; connection++)
                {
                    await Observable
                        .FromEventPattern<StatusEventHandler, StatusEventArgs>(
                            h => bglib.BLEEventConnectionStatus += h,
                            h => bglib.BLEEventConnectionStatus -= h
                        )
                        .BGSendCommand(bglib, serialAPI, bglib.BLECommandConnectionDisconnect(connection))
                        .Buffer(TimeSpan.FromSeconds(1), 1)
                        .Take(1);
                }
            }
            finally
            {
                commandSemaphore.Release();
            }

            m_deviceIsConnected = false;

            ClosePort();
        }


        /// <summary>
        /// Registers for lifecycle callbacks so OnDestroy runs when the React context is torn down.
        /// </summary>
        public override void Initialize()
        {
            Context.AddLifecycleEventListener(this);
        }

        public void OnDestroy()
        {
            // CloseConnections is async void, so this returns before the disconnects and port
            // close finish.
            CloseConnections();
        }

        public void OnResume()
        {
            // Nothing is paused here; the port stays open while the app is suspended.
            return;
        }

        public void OnSuspend()
        {
            // Nothing is resumed here, as no state is changed on suspend.
            return;
        }
    }
}
