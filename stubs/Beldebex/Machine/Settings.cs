// Replacement for the maker's Beldebex.Machine.Settings (not served anywhere): a station value held in
// registers, read and written over Modbus.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine.Requesters;
using GalaSoft.MvvmLight;

namespace Beldebex.Machine.Settings
{
    public interface ISetting
    {
        object Value { get; set; }
    }

    public interface ISettingRequest
    {
        /// <summary>
        /// Writes the values in one request: an ISetting stands for its Value, a byte[] is written as is.
        /// </summary>
        Task<ModbusResponse> WriteAsync(params object[] values);

        Task<ModbusResponse> ReadAsync();
    }

    public class Setting : ObservableObject, ISetting, ISettingRequest
    {
        private object _Value;

        /// <param name="address">first register</param>
        /// <param name="count">registers held</param>
        /// <param name="isSwitch">written as a coil on protocols that switch by coils</param>
        public Setting(IDevice device, ushort address, int count = 1, bool isSwitch = false)
        {
            Device = device;
            Address = address;
            Count = count;
            IsSwitch = isSwitch;
        }

        public IDevice Device { get; }

        public ushort Address { get; }

        public int Count { get; }

        public bool IsSwitch { get; }

        /// <summary>
        /// True when the owner's protocol writes this setting as a coil.
        /// </summary>
        internal bool IsCoil => IsSwitch && (Device.Requester as Requester)?.CoilSwitches == true;

        public object Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                RaisePropertyChanged();
            }
        }

        public static int GetIntOrDefault(ISetting setting)
        {
            return setting?.Value is int value ? value : 0;
        }

        public async Task<ModbusResponse> WriteAsync(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (var item in values)
            {
                var value = item is ISetting setting ? setting.Value : item;
                if (value is byte[] raw)
                {
                    bytes.AddRange(raw);
                }
                else
                {
                    int number = Convert.ToInt32(value);
                    bytes.Add((byte)(number >> 8));
                    bytes.Add((byte)number);
                }
            }
            var data = bytes.ToArray();
            var resp = IsCoil
                ? await ModbusRtu.WriteCoilAsync(Device.Session, Slave, Address, data)
                : await ModbusRtu.WriteRegistersAsync(Device.Session, Slave, Address, data);
            if (resp.WriteResp != null && data.Length == Count * 2)
            {
                Value = Decode(data);
            }
            return resp;
        }

        public async Task<ModbusResponse> ReadAsync()
        {
            if (IsCoil)
            {
                return new ModbusResponse(Slave, ModbusRtu.ReadHoldingRegisters, ModbusException.NotSupportFunction, "开关不可读取。", null);
            }
            var resp = await ModbusRtu.ReadRegistersAsync(Device.Session, Slave, Address, Count);
            if (resp.ReadResp != null)
            {
                Value = Decode(resp.ReadResp.Data);
            }
            return resp;
        }

        /// <summary>
        /// Sets the default value where none is held yet.
        /// </summary>
        internal void Initialize()
        {
            if (Value == null)
            {
                Value = Decode(new byte[Count * 2]);
            }
        }

        /// <summary>
        /// One register gives a signed int, more give their bytes.
        /// </summary>
        protected virtual object Decode(byte[] data)
        {
            return Count == 1 ? (int)(short)((data[0] << 8) | data[1]) : (object)data;
        }

        private byte Slave => (byte)(int)Device.Address.Value;

        public override string ToString()
        {
            return Value?.ToString();
        }
    }

    public class StringSetting : Setting
    {
        public StringSetting(IDevice device, ushort address, int count) : base(device, address, count)
        {
        }

        /// <summary>
        /// ASCII text up to its first zero byte, without trailing blanks.
        /// </summary>
        public static string BytesToString(byte[] bytes)
        {
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, length < 0 ? bytes.Length : length).TrimEnd();
        }

        protected override object Decode(byte[] data) => BytesToString(data);
    }
}
