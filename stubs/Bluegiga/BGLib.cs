// Replacement for Bluegiga's BGLib (no registry serves it): builds the BGAPI commands the project
// sends and parses the responses and events it subscribes; any other packet is read and dropped.
using Bluegiga.BLE.Events.ATTClient;
using Bluegiga.BLE.Events.Connection;
using Bluegiga.BLE.Events.GAP;
using Bluegiga.BLE.Responses.GAP;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Bluegiga
{
    public class BGLib
    {
        public event ScanResponseEventHandler BLEEventGAPScanResponse;
        public event EndProcedureEventHandler BLEResponseGAPEndProcedure;
        public event StatusEventHandler BLEEventConnectionStatus;
        public event DisconnectedEventHandler BLEEventConnectionDisconnected;
        public event ProcedureCompletedEventHandler BLEEventATTClientProcedureCompleted;
        public event GroupFoundEventHandler BLEEventATTClientGroupFound;
        public event FindInformationFoundEventHandler BLEEventATTClientFindInformationFound;
        public event AttributeValueEventHandler BLEEventATTClientAttributeValue;

        private bool packetMode = false;
        private readonly List<byte> received = new List<byte>();

        /// <summary>
        /// In packet mode each command is written after one byte holding its length.
        /// </summary>
        public void SetPacketMode(bool packetMode)
        {
            this.packetMode = packetMode;
        }

        public void SendCommand(SerialPort port, byte[] command)
        {
            var data = packetMode ? new[] { (byte)command.Length }.Concat(command).ToArray() : command;
            port.Write(data, 0, data.Length);
        }

        public byte[] BLECommandGAPDiscover(byte mode) => Packet(0, 6, 2, new[] { mode });
        public byte[] BLECommandGAPConnectDirect(byte[] address, byte addr_type, ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
            => Packet(0, 6, 3, address, new[] { addr_type }, U16(conn_interval_min), U16(conn_interval_max), U16(timeout), U16(latency));
        public byte[] BLECommandGAPEndProcedure() => Packet(0, 6, 4);
        public byte[] BLECommandConnectionDisconnect(byte connection) => Packet(0, 3, 0, new[] { connection });
        public byte[] BLECommandATTClientReadByGroupType(byte connection, ushort start, ushort end, byte[] uuid)
            => Packet(0, 4, 1, new[] { connection }, U16(start), U16(end), Array(uuid));
        public byte[] BLECommandATTClientFindInformation(byte connection, ushort start, ushort end)
            => Packet(0, 4, 3, new[] { connection }, U16(start), U16(end));
        public byte[] BLECommandATTClientReadByHandle(byte connection, ushort chrhandle) => Packet(0, 4, 4, new[] { connection }, U16(chrhandle));
        public byte[] BLECommandATTClientAttributeWrite(byte connection, ushort atthandle, byte[] data)
            => Packet(0, 4, 5, new[] { connection }, U16(atthandle), Array(data));

        /// <summary>
        /// Takes the bytes read from the port one at a time; a whole packet raises its event.
        /// </summary>
        public void Parse(byte ch)
        {
            // A packet starts with a BLE header byte (technology bits 0); anything else is skipped.
            if (received.Count == 0 && (ch & 0x78) != 0)
                return;
            received.Add(ch);
            if (received.Count < 4 || received.Count < 4 + ((received[0] & 7) << 8 | received[1]))
                return;
            var packet = new PacketReader(received.ToArray());
            received.Clear();
            switch ((packet.MessageType, packet.Class, packet.Id))
            {
                case (0, 6, 4):
                    BLEResponseGAPEndProcedure?.Invoke(this, new EndProcedureEventArgs(packet.U16()));
                    break;
                case (0x80, 6, 0):
                    BLEEventGAPScanResponse?.Invoke(this, new ScanResponseEventArgs((sbyte)packet.U8(), packet.U8(), packet.Bytes(6), packet.U8(), packet.U8(), packet.Array()));
                    break;
                case (0x80, 3, 0):
                    BLEEventConnectionStatus?.Invoke(this, new StatusEventArgs(packet.U8(), packet.U8(), packet.Bytes(6), packet.U8(), packet.U16(), packet.U16(), packet.U16(), packet.U8()));
                    break;
                case (0x80, 3, 4):
                    BLEEventConnectionDisconnected?.Invoke(this, new DisconnectedEventArgs(packet.U8(), packet.U16()));
                    break;
                case (0x80, 4, 1):
                    BLEEventATTClientProcedureCompleted?.Invoke(this, new ProcedureCompletedEventArgs(packet.U8(), packet.U16(), packet.U16()));
                    break;
                case (0x80, 4, 2):
                    BLEEventATTClientGroupFound?.Invoke(this, new GroupFoundEventArgs(packet.U8(), packet.U16(), packet.U16(), packet.Array()));
                    break;
                case (0x80, 4, 4):
                    BLEEventATTClientFindInformationFound?.Invoke(this, new FindInformationFoundEventArgs(packet.U8(), packet.U16(), packet.Array()));
                    break;
                case (0x80, 4, 5):
                    BLEEventATTClientAttributeValue?.Invoke(this, new AttributeValueEventArgs(packet.U8(), packet.U16(), packet.U8(), packet.Array()));
                    break;
            }
        }

        /// <summary>
        /// A BGAPI packet: the 4-byte header (message type 0 or 0x80, payload length, class, id),
        /// then the payload made of the given parts.
        /// </summary>
        internal static byte[] Packet(byte messageType, byte messageClass, byte id, params byte[][] parts)
        {
            var payload = parts.SelectMany(p => p).ToArray();
            return new[] { (byte)(messageType | payload.Length >> 8), (byte)payload.Length, messageClass, id }.Concat(payload).ToArray();
        }

        internal static byte[] U16(int value) => new[] { (byte)value, (byte)(value >> 8) };

        /// <summary>
        /// A uint8array: its length byte, then its bytes.
        /// </summary>
        internal static byte[] Array(byte[] data) => new[] { (byte)data.Length }.Concat(data).ToArray();
    }

    /// <summary>
    /// Reads a whole BGAPI packet's header and, in order, its little-endian payload fields.
    /// </summary>
    internal class PacketReader
    {
        private readonly byte[] packet;
        private int position = 4;

        public PacketReader(byte[] packet)
        {
            this.packet = packet;
        }

        public int MessageType => packet[0] & 0x80;
        public byte Class => packet[2];
        public byte Id => packet[3];

        public byte U8() => packet[position++];

        public ushort U16()
        {
            position += 2;
            return (ushort)(packet[position - 2] | packet[position - 1] << 8);
        }

        public byte[] Bytes(int count)
        {
            position += count;
            return packet.Skip(position - count).Take(count).ToArray();
        }

        public byte[] Array() => Bytes(U8());
    }
}
