using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine;
using Beldebex.Machine.Requesters;
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using Stubs.Stations;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroTia.Tests
{
    /// <summary>
    /// The device library over the device stand-in: search, writes, refresh, profile and main data.
    /// </summary>
    public class DeviceLibraryTests
    {
        /// <summary>
        /// The requesters in the order ViewModelLocator hands them to the search.
        /// </summary>
        private static readonly IRequester[] Requesters =
        {
            new RequesterV2(), new RequesterV10(), new RequesterV11(),
            new RequesterV0_3(), new RequesterV0_4(), new RequesterOld3150()
        };

        /// <summary>
        /// Every test gets its own open line, and a station may be put on more than one line.
        /// </summary>
        private static SimulatedSession Line(params SimulatedStation[] stations)
        {
            var session = new SimulatedSession("SIM", stations);
            session.Open();
            return session;
        }

        /// <summary>
        /// MenuViewModel's probe of one address: a version read hands over to that version's requester,
        /// else each requester tries the address itself.
        /// </summary>
        private static async Task<IDevice> ProbeAsync(SimulatedSession session, byte address)
        {
            // The first requester to find a model wins, so the array's order decides between
            // protocols that might both answer.
            for (int n = 0; n < Requesters.Length; n++)
            {
                var requester = Requesters[n];
                var version = await requester.TryReadVesionAsync(session, address);
                if (version.HasValue)
                {
                    // An unknown version ends the probe with no device, and no other requester is
                    // tried.
                    requester = Requesters.FirstOrDefault(r => r.Version == version.ToString());
                    if (requester == null) return null;
                    // This ends the loop after this pass, so a station that reported its version
                    // is asked only by its own requester.
                    n = Requesters.Length;
                }
                var model = await requester.FindAsync(session, address);
                if (model != null)
                {
                    var device = new Device(session, requester, address);
                    device.Model.Value = StringSetting.BytesToString(model);
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// The states a refresh of the device reports through Device.Refreshing.
        /// </summary>
        private static async Task<RefreshState[]> RefreshStatesAsync(Device device, bool cancelled)
        {
            var states = new List<RefreshState>();
            // Device.Refreshing is static, so only this device's states are kept. Test
            // parallelization is off in this assembly, so other tests' refreshes cannot
            // interleave.
            EventHandler<DeviceRefreshingEventArgs> handler = (s, e) => { if (s == device) states.Add(e.State); };
            Device.Refreshing += handler;
            try
            {
                await device.RefreshAsync(d => cancelled);
            }
            finally
            {
                Device.Refreshing -= handler;
            }
            return states.ToArray();
        }

        [Fact]
        public async Task SearchFindsEachStationWithItsOwnProtocol()
        {
            var session = Line(
                new SimulatedStation(1, new RequesterV2(), "HA-850", ToolType.Air),
                new SimulatedStation(2, new RequesterV0_4(), "SD-90", ToolType.Solder),
                new SimulatedStation(3, new RequesterOld3150(), "PH-3150", ToolType.Preheater),
                new SimulatedStation(4, new RequesterV11(), "IO-11", ToolType.Ionizer));

            var found = new List<IDevice>();
            // Address 5 has no station, so its probe must end with no device.
            for (byte address = 1; address <= 5; address++)
            {
                var device = await ProbeAsync(session, address);
                if (device != null) found.Add(device);
            }

            // Each entry is the address, the model and the requester's version.
            Assert.Equal(new[] { "1 HA-850 2", "2 SD-90 0.4", "3 PH-3150 3150", "4 IO-11 11" },
                found.Select(d => $"{d.Address} {d.Model} {d.Requester.Version}"));
        }

        [Fact]
        public async Task WriteReachesStationOrReportsItsException()
        {
            var station = new SimulatedStation(7, new RequesterV2(), "HA-850", ToolType.Air);
            var device = new Device(Line(station), new RequesterV2(), 7);
            var air = new AirTool(device);

            // The written value must land in the station's register and also be kept as the
            // setting's Value.
            var good = await air.SetTemp.WriteAsync(350);
            Assert.NotNull(good.WriteResp);
            Assert.Equal(350, station[air.SetTemp.Address]);
            Assert.Equal(350, air.SetTemp.Value);

            // Three values in one write, as the 0.4 preset write sends them.
            Assert.NotNull((await air.Quicks[1][0].WriteAsync(300, 40, 60)).WriteResp);
            Assert.Equal(new[] { 300, 40, 60 }, air.Quicks[1].Select(s => station[s.Address]));

            // Slot 2 holds no tool, so the station has no such register.
            var missing = await new AirTool(device, 2).SetTemp.WriteAsync(350);
            Assert.Null(missing.WriteResp);
            Assert.Equal(ModbusException.IllegalDataAddress, missing.Exception);
            Assert.False(string.IsNullOrEmpty(missing.Describe));

            // A second line carries the same station. Address 8 finds no one there, so the write
            // times out.
            var silent = await new Device(Line(station), new RequesterV2(), 8).Unit.WriteAsync(1);
            Assert.Equal(ModbusException.Timeout, silent.Exception);
        }

        [Fact]
        public async Task CoilProtocolsSwitchByCoils()
        {
            var station = new SimulatedStation(5, new RequesterV0_3(), "HA-03", ToolType.Air);
            var air = new AirTool(new Device(Line(station), new RequesterV0_3(), 5));

            // 0xFF00 is the Modbus value for a coil turned on.
            Assert.NotNull((await air.Switch.WriteAsync(0xFF00)).WriteResp);
            // A single coil takes only 0xFF00 or 0, so 1 is refused.
            Assert.Equal(ModbusException.IllegalDataValue, (await air.Switch.WriteAsync(1)).Exception);
        }

        [Fact]
        public async Task RefreshBuildsStationEntryThenFittedToolsAndReportsItsStates()
        {
            // The slots hold no tool, Air, no tool and Solder.
            var station = new SimulatedStation(1, new RequesterV10(), "HS-2", ToolType.Unknow, ToolType.Air, ToolType.Unknow, ToolType.Solder);
            var device = new Device(Line(station), new RequesterV10(), 1);

            Assert.Equal(new[] { RefreshState.Start, RefreshState.ToolsUpdated, RefreshState.Done }, await RefreshStatesAsync(device, false));
            Assert.Equal(new[] { ToolType.Unknow, ToolType.Air, ToolType.Solder }, device.Tools.Select(t => t.Type).ToArray());
            // Tool indexes count fitted tools only, so the Solder in slot 3 has index 1.
            Assert.Equal(new[] { 0, 1 }, device.Tools.Skip(1).Select(t => t.Index).ToArray());

            // A write to the tool after the empty slots reaches it, and it alone.
            Assert.NotNull((await ((SolderTool)device.Tools[2]).SetTemp.WriteAsync(320)).WriteResp);
            await device.RefreshAsync(d => false);
            Assert.Equal(320, ((SolderTool)device.Tools[2]).SetTemp.Value);
            // The Air tool's set temperature stays at the 0 the station starts with.
            Assert.Equal(0, ((AirTool)device.Tools[1]).SetTemp.Value);
        }

        [Fact]
        public async Task CancelledRefreshStillEndsWithDone()
        {
            var station = new SimulatedStation(1, new RequesterV2(), "HA-850", ToolType.Air);
            var device = new Device(Line(station), new RequesterV2(), 1);

            // A cancelled refresh skips ToolsUpdated and builds no tools, yet still reports Done.
            Assert.Equal(new[] { RefreshState.Start, RefreshState.Done }, await RefreshStatesAsync(device, true));
            Assert.Empty(device.Tools);
        }

        [Fact]
        public async Task ProfileWrittenAsBytesReadsBackTheSame()
        {
            var station = new SimulatedStation(3, new RequesterV2(), "HA-850", ToolType.Air);
            var air = new AirTool(new Device(Line(station), new RequesterV2(), 3));
            var profile = new byte[56];
            profile[0] = 4;
            profile[1] = 2;
            new byte[] { 0x01, 0x2C, 0, 50, 0, 30, 0x01, 0x5E, 0, 60, 0, 45 }.CopyTo(profile, 2);

            Assert.NotNull((await air.ProfileParam.WriteAsync(profile)).WriteResp);
            Assert.NotNull((await air.WorkProfileId.WriteAsync(4)).WriteResp);
            var read = await air.ProfileParam.ReadAsync();

            // The read must return exactly the 56 bytes written, with the work profile id changed
            // in between.
            Assert.Equal(profile, read.ReadResp.Data);
        }

        [Fact]
        public async Task MainDataFollowsItsStructureAndLiveValuesMove()
        {
            var station = new SimulatedStation(2, new RequesterV2(), "HA-850", ToolType.Air, ToolType.Ionizer);
            var device = new Device(Line(station), new RequesterV2(), 2);
            device.Model.Value = "HA-850";
            await device.RefreshAsync(d => false);
            // The live value starts at 25 and rises toward 300 by 7 to 9 on each read.
            await ((AirTool)device.Tools[1]).SetTemp.WriteAsync(300);

            var structure = device.GetMainSettingStructre();
            var first = await device.ReadMainSettingAsync();
            var second = await device.ReadMainSettingAsync();

            Assert.True(first.Item1);
            Assert.Equal(structure.Count, first.Item2.Length);
            for (int i = 0; i < structure.Count; i++)
            {
                Assert.IsType(structure[i].Value, first.Item2[i]);
            }
            // Item 1 is the address and item 2 is the model.
            Assert.Equal(2, first.Item2[1]);
            Assert.Equal("HA-850", first.Item2[2]);
            // Item 3 is the Air tool's live value, which rises between the two reads, for example
            // from 33 to 41.
            Assert.True((int)second.Item2[3] > (int)first.Item2[3]);
            Assert.Equal(2, (await ((Beldebex.Machine.IProfile)device).ReadRealtimeProfileNodesAsync()).Count);
            Assert.Equal(2, ((Beldebex.Machine.IProfile)device).GetRealtimeProfileNames().Count);
        }
    }
}
