// Plain stand-in for the USB Bluetooth Low Energy dongle (a device). Its serial port is a
// pseudo-terminal linked as the port name in the working directory, its Win32_PnPEntity is plugged
// into the WMI stand-in, and it answers BGAPI for a fixed table of simulated peripherals in radio
// range, each with a small attribute table.
using Bluegiga;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Dongle : IDisposable
    {
        private class Peripheral
        {
            public byte[] Address;
            public string Name;
            public sbyte Rssi;
        }

        private class Attribute
        {
            public ushort Handle;
            public byte[] Type;
            public byte[] Value;
        }

        private class Connection
        {
            public Peripheral Peripheral;
            public List<Attribute> Attributes;
            /// <summary>Value handle to attribute_value type: 1 notify, 2 indicate.</summary>
            public Dictionary<ushort, byte> Subscriptions = new Dictionary<ushort, byte>();
        }

        private static readonly Peripheral[] Peripherals =
        {
            new Peripheral { Address = new byte[] { 0x01, 0x8A, 0x37, 0x40, 0x2C, 0xC4 }, Name = "HeartBand", Rssi = -52 },
            new Peripheral { Address = new byte[] { 0x02, 0x8A, 0x37, 0x40, 0x2C, 0xC4 }, Name = "Thermo", Rssi = -67 },
            new Peripheral { Address = new byte[] { 0x03, 0x8A, 0x37, 0x40, 0x2C, 0xC4 }, Name = null, Rssi = -80 },
        };

        private static readonly byte[] CustomService = Convert.FromHexString("A0B40001926D4D6198DF8C5C62EE53B3").Reverse().ToArray();
        private static readonly byte[] CustomCharacteristic = Convert.FromHexString("A0B40002926D4D6198DF8C5C62EE53B3").Reverse().ToArray();

        private const short POLLIN = 1, POLLHUP = 0x10;

        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc.so.6")]
        private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);
        [DllImport("libc.so.6")]
        private static extern int close(int fd);
        [DllImport("libc.so.6")]
        private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6")]
        private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6")]
        private static extern int poll(ref PollFd fds, nuint count, int timeout);

        private readonly string portName;
        private readonly bool packetMode;
        private readonly int master;
        private readonly ManagementBaseObject entity;
        private readonly Thread thread;
        private readonly ManualResetEventSlim portClosed = new ManualResetEventSlim();
        private readonly Dictionary<byte, Connection> connections = new Dictionary<byte, Connection>();
        private readonly Random random = new Random();
        private volatile bool running = true;
        private bool opened;
        private bool discovering;

        /// <param name="pid">"0055", or "0057" for a dongle that reads each command after a byte holding its length.</param>
        public Dongle(string portName, string pid)
        {
            this.portName = portName;
            packetMode = pid == "0057";
            var name = new byte[128];
            if (openpty(out master, out int slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed");
            // Until the host opens the port, no end of the terminal but ours is open.
            close(slave);
            File.Delete(portName);
            File.CreateSymbolicLink(portName, Encoding.ASCII.GetString(name).TrimEnd('\0'));
            entity = new ManagementBaseObject("Win32_PnPEntity", @"\\HOST\root\cimv2:Win32_PnPEntity.DeviceID=""USB\\VID_0C48&PID_" + pid + @"\\1""",
                new Dictionary<string, object> { ["Name"] = "USB Serial Device (" + portName + ")" });
            lock (ManagementObjectSearcher.Plugged)
                ManagementObjectSearcher.Plugged.Add(entity);
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Waits until the host, having opened the port, closes it.
        /// </summary>
        public bool WaitForPortClosed(TimeSpan timeout) => portClosed.Wait(timeout);

        public void Dispose()
        {
            running = false;
            thread.Join();
            lock (ManagementObjectSearcher.Plugged)
                ManagementObjectSearcher.Plugged.Remove(entity);
            File.Delete(portName);
            close(master);
        }

        private void Run()
        {
            var buffer = new byte[512];
            var received = new List<byte>();
            var nextTick = DateTime.UtcNow;
            while (running)
            {
                var fds = new PollFd { fd = master, events = POLLIN };
                poll(ref fds, 1, 20);
                if ((fds.revents & POLLHUP) != 0)
                {
                    // No host has the port open (any more).
                    if (opened)
                        portClosed.Set();
                    opened = false;
                    Thread.Sleep(20);
                    continue;
                }
                if (!opened)
                    portClosed.Reset();
                opened = true;
                if ((fds.revents & POLLIN) != 0)
                {
                    var count = (int)read(master, buffer, buffer.Length);
                    received.AddRange(buffer.Take(Math.Max(count, 0)));
                }
                var skip = packetMode ? 1 : 0;
                while (received.Count >= skip + 4)
                {
                    var length = skip + 4 + ((received[skip] & 7) << 8 | received[skip + 1]);
                    if (received.Count < length)
                        break;
                    Answer(new PacketReader(received.Skip(skip).Take(length - skip).ToArray()));
                    received.RemoveRange(0, length);
                }
                if (DateTime.UtcNow >= nextTick)
                {
                    nextTick = DateTime.UtcNow.AddMilliseconds(200);
                    Tick();
                }
            }
        }

        private void Send(byte messageType, byte messageClass, byte id, params byte[][] parts)
        {
            var packet = BGLib.Packet(messageType, messageClass, id, parts);
            write(master, packet, packet.Length);
        }

        /// <summary>
        /// While discovering, each peripheral advertises with some RSSI change; each subscribed
        /// characteristic sends its value, changed, as a notification or indication.
        /// </summary>
        private void Tick()
        {
            if (discovering)
            {
                foreach (var peripheral in Peripherals)
                {
                    var data = new byte[] { 2, 0x01, 0x06 }.Concat(peripheral.Name == null
                        ? new byte[] { 3, 0x03, 0x0D, 0x18 }
                        : new[] { (byte)(peripheral.Name.Length + 1), (byte)0x09 }.Concat(Encoding.UTF8.GetBytes(peripheral.Name))).ToArray();
                    Send(0x80, 6, 0, new[] { (byte)(peripheral.Rssi - random.Next(6)), (byte)0 }, peripheral.Address, new byte[] { 0, 0xFF }, BGLib.Array(data));
                }
            }
            // Indications go out every 200 ms just like notifications, without waiting for the
            // client's confirmation; a real peripheral sends no further indication until the
            // previous one is confirmed.
            foreach (var connection in connections)
            {
                foreach (var subscription in connection.Value.Subscriptions)
                {
                    var attribute = connection.Value.Attributes[subscription.Key - 1];
                    attribute.Value[^1]++;
                    Send(0x80, 4, 5, new[] { connection.Key }, BGLib.U16(attribute.Handle), new[] { subscription.Value }, BGLib.Array(attribute.Value));
                }
            }
        }

        private void Answer(PacketReader command)
        {
            if (command.MessageType != 0)
                return;
            switch ((command.Class, command.Id))
            {
                case (6, 2):
                    discovering = true;
                    Send(0, 6, 2, BGLib.U16(0));
                    Tick();
                    break;
                case (6, 4):
                    discovering = false;
                    Send(0, 6, 4, BGLib.U16(0));
                    break;
                case (6, 3):
                    {
                        var address = command.Bytes(6);
                        var addressType = command.U8();
                        var interval = command.U16();
                        command.U16();
                        var timeout = command.U16();
                        var latency = command.U16();
                        // A real dongle accepts a connect command for any address and reports the
                        // link only once it is made. Here the answer comes at once: an address
                        // outside the table is refused with 0x0180, while a known one gets its
                        // response and its connected status event in the same step.
                        var peripheral = Peripherals.FirstOrDefault(p => p.Address.SequenceEqual(address));
                        if (peripheral == null)
                        {
                            // Invalid parameter: nothing with that address is in range.
                            Send(0, 6, 3, BGLib.U16(0x0180), new byte[] { 0 });
                            break;
                        }
                        byte handle = 0;
                        while (connections.ContainsKey(handle))
                            handle++;
                        connections[handle] = new Connection { Peripheral = peripheral, Attributes = AttributeTable(peripheral.Name) };
                        Send(0, 6, 3, BGLib.U16(0), new[] { handle });
                        // Flags: connected, completed.
                        Send(0x80, 3, 0, new byte[] { handle, 0x05 }, address, new[] { addressType }, BGLib.U16(interval), BGLib.U16(timeout), BGLib.U16(latency), new byte[] { 0xFF });
                        break;
                    }
                case (3, 0):
                    {
                        var handle = command.U8();
                        if (!connections.Remove(handle))
                        {
                            // Not connected.
                            Send(0, 3, 0, new[] { handle }, BGLib.U16(0x0186));
                            break;
                        }
                        Send(0, 3, 0, new[] { handle }, BGLib.U16(0));
                        // Connection terminated by local host.
                        Send(0x80, 3, 4, new[] { handle }, BGLib.U16(0x0216));
                        break;
                    }
                default:
                    AnswerAttributeClient(command);
                    break;
            }
        }

        private void AnswerAttributeClient(PacketReader command)
        {
            // Any command not handled above and outside class 4 ends here with no response,
            // although a real BGAPI device answers each command it implements.
            if (command.Class != 4)
                return;
            var handle = command.U8();
            if (!connections.TryGetValue(handle, out var connection))
            {
                Send(0, 4, command.Id, new[] { handle }, BGLib.U16(0x0186));
                return;
            }
            var attributes = connection.Attributes;
            Send(0, 4, command.Id, new[] { handle }, BGLib.U16(0));
            ushort completedHandle;
            ushort result = 0;
            switch (command.Id)
            {
                case 1:
                    {
                        ushort start = command.U16(), end = command.U16();
                        var services = attributes.Where(a => a.Type.SequenceEqual(BGLib.U16(0x2800))).ToList();
                        if (command.Array().SequenceEqual(BGLib.U16(0x2800)))
                        {
                            for (var i = 0; i < services.Count; i++)
                            {
                                var last = i + 1 < services.Count ? services[i + 1].Handle - 1 : attributes.Count;
                                if (services[i].Handle >= start && services[i].Handle <= end)
                                    Send(0x80, 4, 2, new[] { handle }, BGLib.U16(services[i].Handle), BGLib.U16(last), BGLib.Array(services[i].Value));
                            }
                        }
                        completedHandle = end;
                        break;
                    }
                case 3:
                    {
                        ushort start = command.U16(), end = command.U16();
                        foreach (var attribute in attributes.Where(a => a.Handle >= start && a.Handle <= end))
                            Send(0x80, 4, 4, new[] { handle }, BGLib.U16(attribute.Handle), BGLib.Array(attribute.Type));
                        completedHandle = end;
                        break;
                    }
                case 4:
                    {
                        completedHandle = command.U16();
                        // Reads and writes here accept any handle in the table, whatever
                        // properties it declares, so even the write-only 2A39 value can be read
                        // and no not-permitted error ever arises, unlike on a peripheral that
                        // enforces its permissions.
                        if (completedHandle >= 1 && completedHandle <= attributes.Count)
                        {
                            Send(0x80, 4, 5, new[] { handle }, BGLib.U16(completedHandle), new byte[] { 0 }, BGLib.Array(attributes[completedHandle - 1].Value));
                            return;
                        }
                        // Invalid handle.
                        result = 0x0401;
                        break;
                    }
                case 5:
                    {
                        completedHandle = command.U16();
                        var value = command.Array();
                        if (completedHandle < 1 || completedHandle > attributes.Count)
                        {
                            result = 0x0401;
                            break;
                        }
                        var attribute = attributes[completedHandle - 1];
                        attribute.Value = value;
                        // A Client Characteristic Configuration follows its characteristic's value.
                        if (attribute.Type.SequenceEqual(BGLib.U16(0x2902)))
                        {
                            if (value.Length > 0 && (value[0] == 1 || value[0] == 2))
                                connection.Subscriptions[(ushort)(completedHandle - 1)] = value[0];
                            else
                                connection.Subscriptions.Remove((ushort)(completedHandle - 1));
                        }
                        break;
                    }
                default:
                    return;
            }
            Send(0x80, 4, 1, new[] { handle }, BGLib.U16(result), BGLib.U16(completedHandle));
        }

        /// <summary>
        /// Each connection's own copy, in handle order from 1: Generic Access (device name), Heart
        /// Rate (a notifying/indicating measurement with its 2902, a readable sensor location, a
        /// writable control point) and a 128-bit service with a readable and writable value.
        /// </summary>
        private static List<Attribute> AttributeTable(string name)
        {
            var table = new List<Attribute>();
            void Add(byte[] type, byte[] value) => table.Add(new Attribute { Handle = (ushort)(table.Count + 1), Type = type, Value = value });
            void Characteristic(byte properties, byte[] uuid, byte[] value)
            {
                Add(BGLib.U16(0x2803), new[] { properties }.Concat(BGLib.U16(table.Count + 2)).Concat(uuid).ToArray());
                Add(uuid, value);
            }
            Add(BGLib.U16(0x2800), BGLib.U16(0x1800));
            Characteristic(0x02, BGLib.U16(0x2A00), Encoding.UTF8.GetBytes(name ?? ""));
            Add(BGLib.U16(0x2800), BGLib.U16(0x180D));
            Characteristic(0x30, BGLib.U16(0x2A37), new byte[] { 0x00, 72 });
            Add(BGLib.U16(0x2902), new byte[] { 0x00, 0x00 });
            Characteristic(0x02, BGLib.U16(0x2A38), new byte[] { 0x01 });
            Characteristic(0x08, BGLib.U16(0x2A39), new byte[] { 0x00 });
            Add(BGLib.U16(0x2800), CustomService);
            Characteristic(0x0A, CustomCharacteristic, Encoding.UTF8.GetBytes("ready"));
            return table;
        }
    }
}
