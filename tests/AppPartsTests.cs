using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Beldebex.Communication.Sessions;
using Beldebex.Extention.Tokens;
using Beldebex.Language;
using Beldebex.Machine;
using Beldebex.Machine.Requesters;
using BraroTia.DataServices;
using BraroTia.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using Stubs.Stations;
using Xunit;

namespace BraroTia.Tests
{
    /// <summary>
    /// The app's own parts that load without WPF: device list, detail and data service.
    /// </summary>
    public class AppPartsTests
    {
        /// <summary>
        /// The station and the device use the same requester, so the device's register map matches
        /// the registers the station holds.
        /// </summary>
        private static Device StationDevice(SimulatedSession session, byte address)
        {
            session.Stations.Add(new SimulatedStation(address, new RequesterV2(), "HA-850", ToolType.Air, ToolType.Solder));
            return new Device(session, new RequesterV2(), address);
        }

        [Fact]
        public void DeviceListSelectsJoinsAndDropsDevicesOfRemovedSession()
        {
            var sessions = new SessionManager();
            var vm = new DevicesViewModel(sessions);
            var line1 = new SimulatedSession("SIM1");
            var line2 = new SimulatedSession("SIM2");
            var a = new Device(line1, new RequesterV2(), 1);
            var b = new Device(line1, new RequesterV2(), 2);
            var c = new Device(line2, new RequesterV2(), 3);
            vm.Add(a);
            vm.Add(b);
            vm.Add(c);

            vm.SelecteAllCommand.Execute(null);
            Assert.All(vm.Model.Devices, d => Assert.True(d.IsSelected));
            b.IsSelected = false;
            // Here a and c are selected and b is not, so inverting leaves only b.
            vm.SelectInvertCommand.Execute(null);
            Assert.Equal(new[] { false, true, false }, vm.Model.Devices.Select(d => d.IsSelected).ToArray());
            vm.UnselectCommand.Execute(null);
            Assert.DoesNotContain(vm.Model.Devices, d => d.IsSelected);

            // Joining a device twice keeps one entry, and c leaves again at once, so only a is in
            // the group.
            vm.JoinGroupCommand.Execute(a);
            vm.JoinGroupCommand.Execute(a);
            vm.JoinGroupCommand.Execute(c);
            vm.ExitGroupCommand.Execute(c);
            Assert.Equal(new IDevice[] { a }, vm.Model.Selecteds.ToArray());

            // Devices that leave the list, by a removed line or a new search, leave the group.
            vm.JoinGroupCommand.Execute(c);
            // Removing line1 drops a and b from the list and closes that line, while c on line2
            // stays.
            sessions.AddSession(line1, true);
            sessions.AddSession(line2, true);
            sessions.RemoveSession(line1, false);
            Assert.Equal(new IDevice[] { c }, vm.Model.Devices.ToArray());
            Assert.Equal(new IDevice[] { c }, vm.Model.Selecteds.ToArray());
            Assert.False(line1.IsOpen);
            // Clearing the list must empty the group as well.
            vm.Model.Devices.Clear();
            Assert.Empty(vm.Model.Selecteds);
        }

        [Fact]
        public void SessionManagerSwitchesAllSessionsByTheDefault()
        {
            var sessions = new SessionManager();
            var line = new SimulatedSession("SIM");
            sessions.Default = line;
            sessions.AddSession(line, true);
            sessions.AddSession(new SimulatedSession("SIM2"), false);

            // The default is open, so the first switch closes every session, including the one
            // added closed. The second switch opens them all.
            sessions.SwitchSessions();
            Assert.DoesNotContain(sessions.SessionList, s => s.IsOpen);
            sessions.SwitchSessions();
            Assert.All(sessions.SessionList, s => Assert.True(s.IsOpen));
        }

        [Fact]
        public async Task DetailShowsToolsOfSelectedAndRefreshedDevice()
        {
            var line = new SimulatedSession("SIM");
            line.Open();
            var device = StationDevice(line, 1);
            // The detail is made before anything is selected, so it can only learn of the device
            // by the selection and the refresh that follow.
            var detail = new DetailViewModel();
            var devices = new DevicesViewModel(new SessionManager());
            devices.Add(device);

            devices.Model.Selected = device;
            await device.RefreshAsync(d => false);
            // The first entry stands for the station itself, and the fitted tools follow it.
            Assert.Equal(new[] { ToolType.Air, ToolType.Solder }, detail.Tools.Skip(1).Select(t => t.Type).ToArray());

            // Another device's refresh leaves the shown tools alone.
            var other = StationDevice(line, 2);
            devices.Add(other);
            await other.RefreshAsync(d => false);
            Assert.Equal(device.Tools, detail.Tools);

            // Selecting another device and then coming back must fill the emptied list again from
            // the device now selected.
            detail.Tools.Clear();
            devices.Model.Selected = other;
            devices.Model.Selected = device;
            Assert.Equal(device.Tools, detail.Tools);
        }

        [Fact]
        public async Task SelectedDeviceReportsItsUnitChange()
        {
            var line = new SimulatedSession("SIM");
            line.Open();
            var device = StationDevice(line, 1);
            var devices = new DevicesViewModel(new SessionManager());
            var reported = new List<IDevice>();
            var recipient = new object();
            // Messenger.Default is shared by all tests, so this recipient is unregistered before
            // the asserts.
            Messenger.Default.Register<IDevice>(recipient, MessengerToken.SelectedDeviceTempUnitChanged, reported.Add);

            // Only the write made while the device is selected may be reported. The writes before
            // selection and after deselection must not be.
            await device.Unit.WriteAsync(1);
            devices.Model.Selected = device;
            await device.Unit.WriteAsync(0);
            devices.Model.Selected = null;
            await device.Unit.WriteAsync(1);
            Messenger.Default.Unregister(recipient);

            Assert.Equal(new IDevice[] { device }, reported.ToArray());
        }

        [Fact]
        public async Task LanguageSwitchChangesTextsAndCurveTitles()
        {
            var line = new SimulatedSession("SIM");
            line.Open();
            var device = StationDevice(line, 1);
            await device.RefreshAsync(d => false);
            var languages = new LanguageManager();
            var changed = new List<Language>();
            languages.Changed += (s, e) => changed.Add(e.Language);

            // These are taken before the switch to compare against afterwards; their contents are
            // not checked.
            var chinese = languages.GetStringValue("SearchingDevices");
            var chineseTitles = device.GetRealtimeProfileNames();
            languages.Language = Language.English;

            // The switch raises Changed once, with the new language.
            Assert.Equal(new[] { Language.English }, changed.ToArray());
            Assert.Equal("Searching devices...", languages.GetStringValue("SearchingDevices"));
            Assert.NotEqual(chinese, languages.GetStringValue("SearchingDevices"));
            Assert.Equal(new[] { "Tool 1", "Tool 2" }, device.GetRealtimeProfileNames().ToArray());
            Assert.NotEqual(chineseTitles, device.GetRealtimeProfileNames());
        }

        [Fact]
        public async Task DataServiceKeepsNewestRecordsOfATablePerModel()
        {
            var settings = ConfigurationManager.ConnectionStrings["Data"];
            // The database file is deleted first so the table starts empty and IDs count from 1.
            File.Delete(new DbConnectionStringBuilder { ConnectionString = settings.ConnectionString }["Data Source"] as string);
            var line = new SimulatedSession("SIM");
            line.Open();
            var device = StationDevice(line, 1);
            device.Model.Value = "HA-850";
            var service = new AccessDataService();
            await service.InitializeAsync();

            service.CreateDeviceDataTable("HA_850", device.GetMainSettingStructre());
            // A second create for the same table must neither fail nor change it.
            service.CreateDeviceDataTable("HA_850", device.GetMainSettingStructre());
            var rows = new List<object[]>();
            for (int i = 0; i < 5; i++)
            {
                rows.Add((await device.ReadMainSettingAsync()).Item2);
                service.AppendRecord("HA_850", rows[i]);
            }
            // Five rows go in with IDs 1 to 5. After the limit, only the newest three, IDs 3 to 5,
            // remain.
            service.LimitRecordCount("HA_850");

            Assert.Equal(new[] { "ID", "Time", "Addr", "Model", "Tool1Temp" }, service.TableInfos["HA_850"].Structre.Take(5).Select(c => c.Key));
            using (var connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection())
            {
                connection.ConnectionString = settings.ConnectionString;
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT [ID], [Addr], [Model], [Tool1Temp] FROM [HA_850] ORDER BY [ID]";
                var stored = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        stored.Add($"{reader[0]} {reader[1]} {reader[2]} {reader[3]}");
                    }
                }
                // The table puts ID and Time before the device's values, so Addr, Model and
                // Tool1Temp are the row's items 1 to 3.
                Assert.Equal(rows.Skip(2).Select((r, i) => $"{i + 3} {r[1]} {r[2]} {r[3]}"), stored);
            }
        }
    }
}
