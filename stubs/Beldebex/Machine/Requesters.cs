// Replacement for the maker's Beldebex.Machine.Requesters (not served anywhere): the station protocols.
// They share everything but what tells a station of theirs: a version register (2, 10, 11), or where the
// model name lies; 0.3 and 0.4 also switch by coils.
using System.Threading.Tasks;
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Communication.Sessions;

namespace Beldebex.Machine.Requesters
{
    public interface IRequester
    {
        string Version { get; }

        /// <summary>
        /// The version a station reports, or null when it has none.
        /// </summary>
        Task<int?> TryReadVesionAsync(ISession session, byte address);

        /// <summary>
        /// The model bytes of a station of this protocol, or null.
        /// </summary>
        Task<byte[]> FindAsync(ISession session, byte address);

        Task<ModbusResponse> SaveParameterAsync(IDevice device);

        Task<ModbusResponse> ReturnToFactoryAsync(IDevice device);
    }

    public abstract class Requester : IRequester
    {
        protected Requester(string version, bool hasVersionRegister, ushort modelAddress, bool coilSwitches)
        {
            Version = version;
            HasVersionRegister = hasVersionRegister;
            ModelAddress = modelAddress;
            CoilSwitches = coilSwitches;
        }

        public string Version { get; }

        public bool HasVersionRegister { get; }

        public ushort ModelAddress { get; }

        public bool CoilSwitches { get; }

        public async Task<int?> TryReadVesionAsync(ISession session, byte address)
        {
            if (!HasVersionRegister)
            {
                return null;
            }
            var data = (await ModbusRtu.ReadRegistersAsync(session, address, Registers.Version, 1)).ReadResp?.Data;
            return data == null ? (int?)null : (data[0] << 8) | data[1];
        }

        public async Task<byte[]> FindAsync(ISession session, byte address)
        {
            if (HasVersionRegister && (await TryReadVesionAsync(session, address))?.ToString() != Version)
            {
                return null;
            }
            return (await ModbusRtu.ReadRegistersAsync(session, address, ModelAddress, Registers.ModelLength)).ReadResp?.Data;
        }

        public Task<ModbusResponse> SaveParameterAsync(IDevice device) => WriteOneAsync(device, Registers.SaveParameter);

        public Task<ModbusResponse> ReturnToFactoryAsync(IDevice device) => WriteOneAsync(device, Registers.ReturnToFactory);

        private static Task<ModbusResponse> WriteOneAsync(IDevice device, ushort address)
        {
            return ModbusRtu.WriteRegistersAsync(device.Session, (byte)(int)device.Address.Value, address, new byte[] { 0, 1 });
        }
    }

    public class RequesterV2 : Requester
    {
        public RequesterV2() : base("2", true, 0x0001, false) { }
    }

    public class RequesterV10 : Requester
    {
        public RequesterV10() : base("10", true, 0x0001, false) { }
    }

    public class RequesterV11 : Requester
    {
        public RequesterV11() : base("11", true, 0x0001, false) { }
    }

    public class RequesterV0_3 : Requester
    {
        public RequesterV0_3() : base("0.3", false, 0x0030, true) { }
    }

    public class RequesterV0_4 : Requester
    {
        public RequesterV0_4() : base("0.4", false, 0x0040, true) { }
    }

    public class RequesterOld3150 : Requester
    {
        public RequesterOld3150() : base("3150", false, 0x0050, false) { }
    }
}
