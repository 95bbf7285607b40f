// Device stand-in: simulated stations on one session, so that tests and tries need no hardware. Each
// station holds a register image laid out by the library's own register map and answers Modbus RTU frames
// from it; its live values move toward the set temperatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Communication.Sessions;
using Beldebex.Machine;
using Beldebex.Machine.Requesters;
using Beldebex.Machine.Tools;

namespace Stubs.Stations
{
    public class SimulatedSession : ISession
    {
        public SimulatedSession(string name, params SimulatedStation[] stations)
        {
            Name = name;
            Stations = stations.ToList();
        }

#pragma warning disable 67 // a simulated line has no I/O errors
        public event EventHandler<SessionExceptionEventArgs> ExceptionCatched;
#pragma warning restore 67

        public string Name { get; }

        public bool IsOpen { get; private set; }

        public List<SimulatedStation> Stations { get; }

        public void Open() => IsOpen = true;

        public void Close() => IsOpen = false;

        /// <summary>
        /// The addressed station's reply; null (a time-out) when the line is closed, the frame is bad or
        /// no station has the address.
        /// </summary>
        public Task<byte[]> RequestAsync(byte[] frame)
        {
            var station = IsOpen && ModbusRtu.IsValid(frame) ? Stations.FirstOrDefault(s => s.Address == frame[0]) : null;
            return Task.FromResult(station?.Answer(frame));
        }
    }

    public class SimulatedStation
    {
        private readonly Random _Random = new Random();
        private readonly Dictionary<ushort, ushort> _Registers = new Dictionary<ushort, ushort>();
        private readonly Dictionary<ushort, bool> _Coils = new Dictionary<ushort, bool>();
        private readonly Dictionary<ushort, ushort> _Factory;
        private readonly Tool[] _Tools;

        public SimulatedStation(byte address, Requester protocol, string model, params ToolType[] tools)
        {
            Address = address;
            var device = new Device(null, protocol, address);
            var slots = new ToolType[Registers.SlotCount];
            tools.CopyTo(slots, 0);
            // Fitted slots only, numbered from 0 as the library numbers them.
            _Tools = tools.Where(t => t != ToolType.Unknow).Select((t, i) => Tool.Create(device, i, t)).ToArray();
            foreach (var setting in device.Settings.Concat(_Tools.SelectMany(t => t.Settings)))
            {
                for (int i = 0; i < setting.Count; i++)
                {
                    if (setting.IsSwitch && protocol.CoilSwitches)
                        _Coils[setting.Address] = false;
                    else
                        _Registers[(ushort)(setting.Address + i)] = 0;
                }
            }
            if (protocol.HasVersionRegister)
            {
                _Registers[Registers.Version] = ushort.Parse(protocol.Version);
            }
            var name = Encoding.ASCII.GetBytes(model.PadRight(Registers.ModelLength * 2, '\0'));
            for (int i = 0; i < Registers.ModelLength; i++)
            {
                _Registers[(ushort)(protocol.ModelAddress + i)] = (ushort)((name[i * 2] << 8) | name[i * 2 + 1]);
            }
            _Registers[Registers.Address] = address;
            _Registers[Registers.SaveParameter] = 0;
            _Registers[Registers.ReturnToFactory] = 0;
            for (int i = 0; i < Registers.SlotCount; i += 2)
            {
                _Registers[(ushort)(Registers.ToolTypes + i / 2)] = (ushort)(((int)slots[i] << 8) | (int)slots[i + 1]);
            }
            for (int i = 0; i < Registers.SlotCount; i++)
            {
                _Registers[(ushort)(Registers.Realtime + i)] = _Tools.ElementAtOrDefault(i)?.Type == ToolType.Ionizer ? (ushort)0 : (ushort)25;
            }
            _Factory = new Dictionary<ushort, ushort>(_Registers);
        }

        public byte Address { get; }

        /// <summary>
        /// Holding register value at an address (0 when absent), as a test would read the station's panel.
        /// </summary>
        public int this[ushort register] => _Registers.TryGetValue(register, out var value) ? (short)value : 0;

        public byte[] Answer(byte[] frame)
        {
            lock (this)
            {
                byte function = frame[1];
                int address = (frame[2] << 8) | frame[3];
                int value = (frame[4] << 8) | frame[5];
                switch (function)
                {
                    case ModbusRtu.ReadHoldingRegisters:
                        // A count of 0 is answered here as an illegal data address, whereas the
                        // Modbus standard answers a bad quantity with an illegal data value.
                        if (!Has(address, value)) return Error(function, ModbusException.IllegalDataAddress);
                        MoveRealtime();
                        var data = new List<byte> { (byte)(value * 2) };
                        for (int i = 0; i < value; i++)
                        {
                            ushort word = _Registers[(ushort)(address + i)];
                            data.Add((byte)(word >> 8));
                            data.Add((byte)word);
                        }
                        return ModbusRtu.Frame(Address, function, data.ToArray());
                    case ModbusRtu.WriteSingleRegister:
                        if (!Has(address, 1)) return Error(function, ModbusException.IllegalDataAddress);
                        Write(address, value);
                        return ModbusRtu.Frame(Address, function, frame.Skip(2).Take(4).ToArray());
                    case ModbusRtu.WriteMultipleRegisters:
                        if (!Has(address, value)) return Error(function, ModbusException.IllegalDataAddress);
                        for (int i = 0; i < value; i++)
                        {
                            // The byte count in frame[6] is never compared with the register
                            // count. The Modbus standard refuses a mismatch as an illegal data
                            // value.
                            Write(address + i, (frame[7 + i * 2] << 8) | frame[8 + i * 2]);
                        }
                        return ModbusRtu.Frame(Address, function, frame.Skip(2).Take(4).ToArray());
                    case ModbusRtu.WriteSingleCoil:
                        if (!_Coils.ContainsKey((ushort)address)) return Error(function, ModbusException.IllegalDataAddress);
                        if (value != 0xFF00 && value != 0) return Error(function, ModbusException.IllegalDataValue);
                        _Coils[(ushort)address] = value != 0;
                        return ModbusRtu.Frame(Address, function, frame.Skip(2).Take(4).ToArray());
                    default:
                        return Error(function, ModbusException.IllegalFunction);
                }
            }
        }

        private bool Has(int address, int count)
        {
            return count > 0 && Enumerable.Range(address, count).All(a => _Registers.ContainsKey((ushort)a));
        }

        private void Write(int address, int value)
        {
            if (address == Registers.ReturnToFactory && value == 1)
            {
                foreach (var item in _Factory)
                {
                    _Registers[item.Key] = item.Value;
                }
                return;
            }
            _Registers[(ushort)address] = (ushort)value;
        }

        /// <summary>
        /// Each live value takes a step of at most 8 toward its tool's set temperature (0 for an ionizer).
        /// </summary>
        private void MoveRealtime()
        {
            foreach (var tool in _Tools)
            {
                var setTemp = (tool as AirTool)?.SetTemp ?? (tool as SolderTool)?.SetTemp ?? (tool as PreheaterTool)?.SetTemp;
                int target = setTemp == null ? 0 : (short)_Registers[setTemp.Address];
                var register = (ushort)(Registers.Realtime + tool.Index);
                int current = (short)_Registers[register];
                int step = Math.Max(-8, Math.Min(8, target - current)) + _Random.Next(-1, 2);
                _Registers[register] = (ushort)(current + step);
            }
        }

        private byte[] Error(byte function, ModbusException exception)
        {
            return ModbusRtu.Frame(Address, (byte)(function | 0x80), new[] { (byte)exception });
        }
    }
}
