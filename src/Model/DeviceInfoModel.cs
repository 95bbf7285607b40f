namespace BraroTia.Model
{
    /// <summary>
    /// An entry of DevicesViewModel.DeviceInfos.
    /// </summary>
    public class DeviceInfoModel
    {
    }
}
