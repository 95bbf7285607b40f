// Replacement for the maker's Beldebex.Communication.Protocol.Modbus (not served anywhere): Modbus RTU
// requests (functions 03, 05, 06, 16) over a session. Exception replies and time-outs become responses.
using System;
using System.Linq;
using System.Threading.Tasks;
using Beldebex.Communication.Sessions;

namespace Beldebex.Communication.Protocol.Modbus
{
    public enum ModbusException
    {
        None = 0,
        IllegalFunction = 1,
        IllegalDataAddress = 2,
        IllegalDataValue = 3,
        SlaveDeviceFailure = 4,
        Timeout = 0x100,
        CrcError,
        NotSupportFunction
    }

    public class ModbusData
    {
        public ModbusData(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Register bytes of a read, high byte first; the echoed address and value of a write.
        /// </summary>
        public byte[] Data { get; }
    }

    public class ModbusResponse
    {
        public ModbusResponse(byte slave, byte function, ModbusException exception, string describe, byte[] data)
        {
            Slave = slave;
            Function = function;
            Exception = exception;
            Describe = describe;
            if (exception == ModbusException.None && data != null)
            {
                if (function == ModbusRtu.ReadHoldingRegisters)
                {
                    ReadResp = new ModbusData(data);
                }
                else
                {
                    WriteResp = new ModbusData(data);
                }
            }
        }

        public byte Slave { get; }

        public byte Function { get; }

        public ModbusException Exception { get; }

        public string Describe { get; }

        /// <summary>
        /// Set on a good read.
        /// </summary>
        public ModbusData ReadResp { get; }

        /// <summary>
        /// Set on a good write.
        /// </summary>
        public ModbusData WriteResp { get; }
    }

    public static class ModbusRtu
    {
        public const byte ReadHoldingRegisters = 0x03;
        public const byte WriteSingleCoil = 0x05;
        public const byte WriteSingleRegister = 0x06;
        public const byte WriteMultipleRegisters = 0x10;

        public static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Address, function and body followed by the CRC, low byte first.
        /// </summary>
        public static byte[] Frame(byte slave, byte function, byte[] body)
        {
            var frame = new byte[body.Length + 4];
            frame[0] = slave;
            frame[1] = function;
            body.CopyTo(frame, 2);
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public static bool IsValid(byte[] frame)
        {
            return frame != null && frame.Length >= 5
                && Crc(frame, frame.Length - 2) == (frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
        }

        public static Task<ModbusResponse> ReadRegistersAsync(ISession session, byte slave, ushort address, int count)
        {
            return RequestAsync(session, slave, ReadHoldingRegisters, Word(address).Concat(Word(count)).ToArray());
        }

        /// <summary>
        /// One register is written with function 06, more with 16.
        /// </summary>
        public static Task<ModbusResponse> WriteRegistersAsync(ISession session, byte slave, ushort address, byte[] data)
        {
            if (data.Length == 2)
            {
                return RequestAsync(session, slave, WriteSingleRegister, Word(address).Concat(data).ToArray());
            }
            var body = Word(address).Concat(Word(data.Length / 2)).Concat(new[] { (byte)data.Length }).Concat(data);
            return RequestAsync(session, slave, WriteMultipleRegisters, body.ToArray());
        }

        public static Task<ModbusResponse> WriteCoilAsync(ISession session, byte slave, ushort address, byte[] value)
        {
            return RequestAsync(session, slave, WriteSingleCoil, Word(address).Concat(value).ToArray());
        }

        private static byte[] Word(int value) => new[] { (byte)(value >> 8), (byte)value };

        private static async Task<ModbusResponse> RequestAsync(ISession session, byte slave, byte function, byte[] body)
        {
            byte[] reply = session == null ? null : await session.RequestAsync(Frame(slave, function, body));
            if (reply == null)
            {
                return new ModbusResponse(slave, function, ModbusException.Timeout, "通讯超时。", null);
            }
            if (!IsValid(reply) || reply[0] != slave)
            {
                return new ModbusResponse(slave, function, ModbusException.CrcError, "校验错误。", null);
            }
            if (reply[1] == (function | 0x80))
            {
                var exception = (ModbusException)reply[2];
                return new ModbusResponse(slave, function, exception, $"从站异常：{exception}。", null);
            }
            // A read reply carries a byte count first; a write reply echoes the request body.
            int start = function == ReadHoldingRegisters ? 3 : 2;
            var data = new byte[reply.Length - start - 2];
            Array.Copy(reply, start, data, 0, data.Length);
            return new ModbusResponse(slave, function, ModbusException.None, "成功。", data);
        }
    }
}
