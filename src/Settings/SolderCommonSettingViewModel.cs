/*
 * Writes solder temperatures to a tool from bindable commands. Each command hands
 * SettingVm.RequestAsync a delegate that writes a value from InputSolder to the given tool's
 * SetTemp. SettingVm must be set before any command runs.
 */
using Beldebex.Machine.Settings;
using Beldebex.Machine.Tools;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;

namespace BraroTia.ViewModel.Settings
{
    public class SolderCommonSettingViewModel : ViewModelBase, ISettingViewModel
    {
        public SettingGroupType GroupType
        {
            get { return SettingGroupType.Common; }
        }

        public virtual Beldebex.Machine.ToolType ToolType
        {
            get { return Beldebex.Machine.ToolType.Solder; }
        }

        public ITool InputTool { get; set; }
        public ITool Tool { get; set; }

        public SettingViewModel SettingVm { get; set; }

        /// <summary>
        /// Both properties use as, so they are null when the tool is not a SolderTool.
        /// </summary>
        public SolderTool InputSolder => InputTool as SolderTool;
        public SolderTool Solder => Tool as SolderTool;

        private RelayCommand _Cmd1;
        private RelayCommand _Cmd2;
        private RelayCommand _Cmd3;
        private RelayCommand _Cmd4;
        /// <summary>
        /// Built on first get and cached, so bindings always see one instance. InputSolder is read
        /// when the delegate runs, and a tool that is not a SolderTool makes the cast throw.
        /// </summary>
        public RelayCommand SetTempCommand => _Cmd1 ?? (_Cmd1 = new RelayCommand(() => { Request(async t => await ((SolderTool)t).SetTemp.WriteAsync(InputSolder.SetTemp)); }));

        /// <summary>
        /// Quick-temp presets go to the same SetTemp as the main command.
        /// </summary>
        public RelayCommand CallQuickTemp1Command => _Cmd2 ?? (_Cmd2 = new RelayCommand(() => { Request(async t => await ((SolderTool)t).SetTemp.WriteAsync(InputSolder.QuickTemp1)); }));

        public RelayCommand CallQuickTemp2Command => _Cmd3 ?? (_Cmd3 = new RelayCommand(() => { Request(async t => await ((SolderTool)t).SetTemp.WriteAsync(InputSolder.QuickTemp2)); }));
        public RelayCommand CallQuickTemp3Command => _Cmd4 ?? (_Cmd4 = new RelayCommand(() => { Request(async t => await ((SolderTool)t).SetTemp.WriteAsync(InputSolder.QuickTemp3)); }));

        private void Request(Func<ITool, Task<object>> request)
        {
            // The returned task is not awaited, so the command returns before the write finishes.
            SettingVm.RequestAsync(this, request, true);
        }
    }


    public class SolderingMachineCommonSettingViewModel: SolderCommonSettingViewModel
    {
        /// <summary>
        /// Only the reported tool type differs, and the inherited commands still cast to
        /// SolderTool.
        /// </summary>
        public override Beldebex.Machine.ToolType ToolType
        {
            get { return Beldebex.Machine.ToolType.SingleAxisSolderingMachine; }
        }
    }
}
