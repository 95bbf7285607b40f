using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Beldebex.Extention.Tokens;
using Beldebex.Machine;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace BraroTia.Model
{
    /// <summary>
    /// The devices found, the group that settings are written to and the selected device.
    /// </summary>
    public class DevicesModel : ObservableObject
    {
        private IDevice _Selected;

        public DevicesModel()
        {
            // A device that leaves the list leaves the group; a cleared list empties it.
            Devices.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    Selecteds.Clear();
                }
                foreach (IDevice device in e.OldItems ?? new IDevice[0])
                {
                    Selecteds.Remove(device);
                }
            };
        }

        public ObservableCollection<IDevice> Devices { get; } = new ObservableCollection<IDevice>();

        public ObservableCollection<IDevice> Selecteds { get; } = new ObservableCollection<IDevice>();

        public int Count => Devices.Count;

        /// <summary>
        /// Setting it sends PropertyChangedMessage&lt;IDevice&gt; with MessengerToken.SelectDevice; while
        /// selected, a change of the device's Unit sends it with SelectedDeviceTempUnitChanged.
        /// </summary>
        public IDevice Selected
        {
            get { return _Selected; }
            set
            {
                var old = _Selected;
                if (old != null)
                {
                    old.Unit.PropertyChanged -= OnSelectedUnitChanged;
                }
                _Selected = value;
                if (value != null)
                {
                    value.Unit.PropertyChanged += OnSelectedUnitChanged;
                }
                RaisePropertyChanged(() => Selected);
                Messenger.Default.Send(new PropertyChangedMessage<IDevice>(old, value, nameof(Selected)), MessengerToken.SelectDevice);
            }
        }

        private void OnSelectedUnitChanged(object sender, PropertyChangedEventArgs e)
        {
            Messenger.Default.Send(_Selected, MessengerToken.SelectedDeviceTempUnitChanged);
        }
    }
}
