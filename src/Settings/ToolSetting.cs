/*
 * Holds one tool's entry in the settings list: the tool, the setting group view models shown for
 * it, the index of the chosen group, and a tri-state selection flag, with IsSelected and
 * SelectedIndex raising PropertyChanged for SettingViewModel to act on.
 */
using Beldebex.Communication.Protocol.Modbus;
using Beldebex.Machine;
using Beldebex.Machine.Settings;
using GalaSoft.MvvmLight;
using System.Collections.Generic;

namespace BraroTia.ViewModel.Settings
{
    public class ToolSetting : ObservableObject
    {
        /// <summary>
        /// Null marks the tool at SettingViewModel.SelectedToolIndex, false means unselected, and
        /// true means explicitly selected; only non-false entries, plus the current one, receive
        /// writes.
        /// </summary>
        private bool? _IsSelected = false;

        public bool? IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public Beldebex.Machine.Tools.ITool Tool { get; set; }

        public List<ISettingViewModel> Groups { get; private set; } = new List<ISettingViewModel>();

        private int _SelectedIndex;
        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            set
            {
                _SelectedIndex = value;
                RaisePropertyChanged(nameof(SelectedIndex));
            }
        }

        public SettingViewModel SettingVm { get; set; }
    }
}
