// Replacement for the maker's Beldebex.Machine.Tools (not served anywhere). This file is the register map:
// the station's own registers, then each tool's settings at their offsets from the tool's block.
using System.Collections.Generic;
using Beldebex.Machine.Settings;

namespace Beldebex.Machine
{
    /// <summary>
    /// Registers of the station itself.
    /// </summary>
    public static class Registers
    {
        /// <summary>Protocol version, on protocols 2, 10 and 11 only.</summary>
        public const ushort Version = 0x0000;
        /// <summary>Model name, 16 ASCII bytes; where it lies tells the protocol (see the requesters).</summary>
        public const int ModelLength = 8;
        public const ushort Address = 0x0010;
        public const ushort Unit = 0x0011;
        public const ushort Language = 0x0012;
        public const ushort UiPage = 0x0013;
        public const ushort SoundState = 0x0014;
        public const ushort SwitchAll = 0x0015;
        /// <summary>Writing 1 saves the parameters.</summary>
        public const ushort SaveParameter = 0x0016;
        /// <summary>Writing 1 returns the station to its factory settings.</summary>
        public const ushort ReturnToFactory = 0x0017;
        /// <summary>Type of each of the six tool slots, one byte a slot.</summary>
        public const ushort ToolTypes = 0x0018;
        public const int SlotCount = 6;
        /// <summary>Live value of each fitted tool, by its Index (temperature, or ion balance), signed.</summary>
        public const ushort Realtime = 0x0020;
        /// <summary>Registers of the tool of Index n (fitted tools counted from 0) start at ToolBase + n * ToolSize.</summary>
        public const ushort ToolBase = 0x0100;
        public const ushort ToolSize = 0x0040;
    }
}

namespace Beldebex.Machine.Tools
{
    public interface ITool
    {
        ToolType Type { get; }

        int Index { get; }

        IDevice OnwerDevice { get; }

        void InitializeSettings();
    }

    /// <summary>
    /// A fitted tool, or the station's own entry (type 0), which has no settings.
    /// </summary>
    public class Tool : ITool
    {
        public Tool(IDevice device, int index, ToolType type)
        {
            OnwerDevice = device;
            Index = index;
            Type = type;
        }

        public ToolType Type { get; }

        public int Index { get; }

        public IDevice OnwerDevice { get; }

        /// <summary>
        /// Every setting of the tool, in register order.
        /// </summary>
        public List<Setting> Settings { get; } = new List<Setting>();

        public void InitializeSettings() => Settings.ForEach(s => s.Initialize());

        protected Setting S(int offset, int count = 1, bool isSwitch = false)
        {
            var setting = new Setting(OnwerDevice, (ushort)(Registers.ToolBase + Index * Registers.ToolSize + offset), count, isSwitch);
            Settings.Add(setting);
            return setting;
        }

        public static Tool Create(IDevice device, int index, ToolType type)
        {
            switch (type)
            {
                case ToolType.Air: return new AirTool(device, index);
                case ToolType.Solder: return new SolderTool(device, index);
                case ToolType.SingleAxisSolderingMachine: return new SolderingMachineTool(device, index);
                case ToolType.Ionizer: return new IonizerTool(device, index);
                case ToolType.Preheater: return new PreheaterTool(device, index);
                default: return new Tool(device, index, type);
            }
        }
    }

    public class AirTool : Tool
    {
        public AirTool(IDevice device, int index = 0) : base(device, index, ToolType.Air)
        {
            Switch = S(0, isSwitch: true);
            SetTemp = S(1);
            SetAirLevel = S(2);
            SetWorkTime = S(3);
            // Three presets of temperature, air level and work time.
            Quicks = new Setting[3][];
            for (int q = 0; q < 3; q++)
            {
                Quicks[q] = new[] { S(4 + q * 3), S(5 + q * 3), S(6 + q * 3) };
            }
            SuctionPenSwitch = S(13, isSwitch: true);
            ParameterLock = S(14);
            CompensateTemp = S(15);
            StandbyTemp = S(16);
            StandbyOnDelay = S(17);
            SleepOnDelay = S(18);
            AlarmTemp = S(19);
            WorkProfileId = S(20);
            // Profile id, node count, then nine nodes of temperature, air level and duration.
            ProfileParam = S(21, 28);
        }

        public Setting Switch { get; }
        public Setting SetTemp { get; }
        public Setting SetAirLevel { get; }
        public Setting SetWorkTime { get; }
        public Setting[][] Quicks { get; }
        public Setting SuctionPenSwitch { get; }
        public Setting ParameterLock { get; }
        public Setting CompensateTemp { get; }
        public Setting StandbyTemp { get; }
        public Setting StandbyOnDelay { get; }
        public Setting SleepOnDelay { get; }
        public Setting AlarmTemp { get; }
        public Setting WorkProfileId { get; }
        public Setting ProfileParam { get; }
    }

    public class SolderTool : Tool
    {
        public SolderTool(IDevice device, int index = 0) : this(device, index, ToolType.Solder)
        {
        }

        protected SolderTool(IDevice device, int index, ToolType type) : base(device, index, type)
        {
            SetTemp = S(1);
            QuickTemp1 = S(2);
            QuickTemp2 = S(3);
            QuickTemp3 = S(4);
            IsLockTemp = S(5);
            CompensateTemp = S(6);
            StandbyTemp = S(7);
            StandbyOnDelay = S(8);
            SleepOnDelay = S(9);
            AlarmTemp = S(10);
            HighHeatMode = S(11);
        }

        public Setting SetTemp { get; }
        public Setting QuickTemp1 { get; }
        public Setting QuickTemp2 { get; }
        public Setting QuickTemp3 { get; }
        public Setting IsLockTemp { get; }
        public Setting CompensateTemp { get; }
        public Setting StandbyTemp { get; }
        public Setting StandbyOnDelay { get; }
        public Setting SleepOnDelay { get; }
        public Setting AlarmTemp { get; }
        public Setting HighHeatMode { get; }
    }

    public class SolderingMachineTool : SolderTool
    {
        public SolderingMachineTool(IDevice device, int index = 0) : base(device, index, ToolType.SingleAxisSolderingMachine)
        {
        }
    }

    public class IonizerTool : Tool
    {
        public IonizerTool(IDevice device, int index = 0) : base(device, index, ToolType.Ionizer)
        {
            Switch = S(0);
            SetAirLevel = S(1);
            IonAlarmOffset = S(2);
            CleanPeriod = S(3);
            IsLockParam = S(4);
        }

        public Setting Switch { get; }
        public Setting SetAirLevel { get; }
        public Setting IonAlarmOffset { get; }
        public Setting CleanPeriod { get; }
        public Setting IsLockParam { get; }
    }

    public class PreheaterTool : Tool
    {
        public PreheaterTool(IDevice device, int index = 0) : base(device, index, ToolType.Preheater)
        {
            Switch = S(0);
            SetTemp = S(1);
            SensorMode = S(2);
            QuickTemp1 = S(3);
            QuickTemp2 = S(4);
            QuickWorkTime2 = S(5);
            QuickTemp3_1 = S(6);
            QuickWorkTime3_1 = S(7);
            QuickTemp3_2 = S(8);
            QuickWorkTime3_2 = S(9);
            IsLockTemp = S(10);
            CompensateTemp = S(11);
            StandbyTemp = S(12);
            StandbyOnDelay = S(13);
            SleepOnDelay = S(14);
            AlarmTemp = S(15);
            HighHeatMode = S(16);
            WorkMode = S(17);
            MaxPower = S(18);
            MinPower = S(19);
            RiseRate = S(20);
            WorkTime = S(21);
        }

        public Setting Switch { get; }
        public Setting SetTemp { get; }
        public Setting SensorMode { get; }
        public Setting QuickTemp1 { get; }
        public Setting QuickTemp2 { get; }
        public Setting QuickWorkTime2 { get; }
        public Setting QuickTemp3_1 { get; }
        public Setting QuickWorkTime3_1 { get; }
        public Setting QuickTemp3_2 { get; }
        public Setting QuickWorkTime3_2 { get; }
        public Setting IsLockTemp { get; }
        public Setting CompensateTemp { get; }
        public Setting StandbyTemp { get; }
        public Setting StandbyOnDelay { get; }
        public Setting SleepOnDelay { get; }
        public Setting AlarmTemp { get; }
        public Setting HighHeatMode { get; }
        public Setting WorkMode { get; }
        public Setting MaxPower { get; }
        public Setting MinPower { get; }
        public Setting RiseRate { get; }
        public Setting WorkTime { get; }
    }
}
