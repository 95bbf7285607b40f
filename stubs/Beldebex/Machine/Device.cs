// Replacement for the maker's Beldebex.Machine (not served anywhere): a station at one address of a
// session, its settings, its tools and its live data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Communication.Sessions;
using Beldebex.Extention.Classes;
using Beldebex.Language;
using Beldebex.Machine.Requesters;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using GalaSoft.MvvmLight;

namespace Beldebex.Machine
{
    public enum ToolType
    {
        Unknow = 0,
        Air = 1,
        Solder,
        SingleAxisSolderingMachine,
        Ionizer,
        Preheater
    }

    public enum RefreshState
    {
        Start,
        ToolsUpdated,
        Done
    }

    public class DeviceRefreshingEventArgs : EventArgs
    {
        public DeviceRefreshingEventArgs(RefreshState state)
        {
            State = state;
        }

        public RefreshState State { get; }
    }

    public interface IDevice
    {
        List<ITool> Tools { get; }
        ISession Session { get; }
        IRequester Requester { get; set; }
        bool IsSelected { get; set; }
        Setting Address { get; }
        Setting Model { get; }
        Setting ToolTypes { get; }
        Setting Unit { get; }
        Setting Language { get; }
        Setting UiPage { get; }
        Setting SoundState { get; }
        Setting SwitchAll { get; }

        void InitializeSettings();

        /// <summary>
        /// Reads the tool types, builds the station's own entry (type Unknow) and a tool per fitted slot,
        /// then reads every setting; stops once isCancelled answers true.
        /// </summary>
        Task RefreshAsync(Func<IDevice, bool> isCancelled);

        /// <summary>
        /// Names and types of the main data, in the order ReadMainSettingAsync gives the values.
        /// </summary>
        List<KeyValuePair<string, Type>> GetMainSettingStructre();

        Task<Tuple<bool, object[]>> ReadMainSettingAsync();
    }

    public interface IProfile
    {
        /// <summary>
        /// One name a live curve: a curve for every fitted tool.
        /// </summary>
        List<string> GetRealtimeProfileNames();

        /// <summary>
        /// Curve index to its live value; empty when the read fails.
        /// </summary>
        Task<Dictionary<int, int>> ReadRealtimeProfileNodesAsync();
    }

    public class Device : ObservableObject, IDevice, IProfile
    {
        private bool _IsSelected;

        public static event EventHandler<DeviceRefreshingEventArgs> Refreshing;

        public Device(ISession session, IRequester requester, byte address)
        {
            Session = session;
            Requester = requester;
            Address = new Setting(this, Registers.Address);
            Address.Value = (int)address;
            Model = new StringSetting(this, (requester as Requester)?.ModelAddress ?? 0, Registers.ModelLength);
            ToolTypes = S(Registers.ToolTypes, Registers.SlotCount / 2);
            Unit = S(Registers.Unit);
            Language = S(Registers.Language);
            UiPage = S(Registers.UiPage);
            SoundState = S(Registers.SoundState);
            SwitchAll = S(Registers.SwitchAll);
        }

        public List<ITool> Tools { get; } = new List<ITool>();
        public ISession Session { get; }
        public IRequester Requester { get; set; }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                RaisePropertyChanged();
            }
        }

        public Setting Address { get; }
        public Setting Model { get; }
        public Setting ToolTypes { get; }
        public Setting Unit { get; }
        public Setting Language { get; }
        public Setting UiPage { get; }
        public Setting SoundState { get; }
        public Setting SwitchAll { get; }

        /// <summary>
        /// The station's own settings, Address and Model left out.
        /// </summary>
        public List<Setting> Settings { get; } = new List<Setting>();

        public void InitializeSettings() => Settings.ForEach(s => s.Initialize());

        public async Task RefreshAsync(Func<IDevice, bool> isCancelled)
        {
            Raise(RefreshState.Start);
            try
            {
                var resp = await ToolTypes.ReadAsync();
                if (resp.ReadResp == null || isCancelled(this))
                {
                    return;
                }
                Tools.Clear();
                // The station's own entry, then the fitted slots' tools numbered from 0.
                Tools.Add(new Tool(this, -1, ToolType.Unknow));
                foreach (var type in ((byte[])ToolTypes.Value).Where(t => t != 0))
                {
                    Tools.Add(Tool.Create(this, Tools.Count - 1, (ToolType)type));
                }
                Raise(RefreshState.ToolsUpdated);
                var settings = Settings.Concat(Tools.SelectMany(t => ((Tool)t).Settings));
                foreach (var setting in settings)
                {
                    if (isCancelled(this))
                    {
                        return;
                    }
                    await setting.ReadAsync();
                }
            }
            finally
            {
                Raise(RefreshState.Done);
            }
        }

        public List<KeyValuePair<string, Type>> GetMainSettingStructre()
        {
            var structure = new List<KeyValuePair<string, Type>>
            {
                new KeyValuePair<string, Type>("Time", typeof(DateTime)),
                new KeyValuePair<string, Type>("Addr", typeof(int)),
                new KeyValuePair<string, Type>("Model", typeof(string)),
            };
            for (int i = 1; i <= Registers.SlotCount; i++)
            {
                structure.Add(new KeyValuePair<string, Type>($"Tool{i}Temp", typeof(int)));
            }
            return structure;
        }

        public async Task<Tuple<bool, object[]>> ReadMainSettingAsync()
        {
            var values = await ReadRealtimeAsync();
            if (values == null)
            {
                return new Tuple<bool, object[]>(false, null);
            }
            var now = DateTime.Now;
            var row = new List<object> { now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), Address.Value, Model.ToString() };
            row.AddRange(values.Cast<object>());
            return new Tuple<bool, object[]>(true, row.ToArray());
        }

        public List<string> GetRealtimeProfileNames()
        {
            var format = LanguageManager.Instance?.GetStringValue("ToolProfileName") ?? "{0}";
            return Tools.Where(t => t.Type != ToolType.Unknow).Select(t => string.Format(format, t.Index + 1)).ToList();
        }

        public async Task<Dictionary<int, int>> ReadRealtimeProfileNodesAsync()
        {
            var nodes = new Dictionary<int, int>();
            var values = await ReadRealtimeAsync();
            if (values != null)
            {
                foreach (var tool in Tools.Where(t => t.Type != ToolType.Unknow))
                {
                    nodes[nodes.Count] = values[tool.Index];
                }
            }
            return nodes;
        }

        /// <summary>
        /// The live value of every tool by its Index, or null when the read fails.
        /// </summary>
        private async Task<int[]> ReadRealtimeAsync()
        {
            var resp = await ModbusRtu.ReadRegistersAsync(Session, (byte)(int)Address.Value, Registers.Realtime, Registers.SlotCount);
            var data = resp.ReadResp?.Data;
            return data?.Length != Registers.SlotCount * 2 ? null
                : Enumerable.Range(0, Registers.SlotCount).Select(i => (int)(short)((data[i * 2] << 8) | data[i * 2 + 1])).ToArray();
        }

        private Setting S(ushort address, int count = 1)
        {
            var setting = new Setting(this, address, count);
            Settings.Add(setting);
            return setting;
        }

        private void Raise(RefreshState state)
        {
            var args = new DeviceRefreshingEventArgs(state);
            AppEx.Raise(() => Refreshing?.Invoke(this, args));
        }
    }
}
