using Beldebex.Machine;
using Beldebex.Machine.Tools;

namespace BraroTia.ViewModel.Settings
{
    public enum SettingGroupType
    {
        Common,
        Parameter,
        Profile
    }

    /// <summary>
    /// One settings page of a tool type. InputTool holds the values the operator edits; Tool is the
    /// tool of the refreshed device.
    /// </summary>
    public interface ISettingViewModel
    {
        SettingGroupType GroupType { get; }

        ToolType ToolType { get; }

        ITool InputTool { get; set; }

        ITool Tool { get; set; }

        SettingViewModel SettingVm { get; set; }
    }
}
