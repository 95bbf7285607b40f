/*
 * Holds one profile node's Id, Duration, Temp and AirLevel as a bindable object; each setter
 * stores the value and raises a change notification so bound views refresh.
 */
using GalaSoft.MvvmLight;

namespace BraroTia.ViewModel.Settings
{
    public class ProfileNodeModel : ObservableObject
    {
        private int _Id;
        private int _Duration;
        private int _Temp;
        private int _AirLevel;

        public int Id
        {
            get { return _Id; }
            set
            {
                _Id = value;
                // Raises on every assignment, even an unchanged value.
                RaisePropertyChanged("Id");
            }
        }

        public int Duration
        {
            get { return _Duration; }
            set
            {
                _Duration = value;
                RaisePropertyChanged("Duration");
            }
        }
        public int Temp
        {
            get { return _Temp; }
            set
            {
                _Temp = value;
                RaisePropertyChanged("Temp");
            }
        }
        public int AirLevel
        {
            get { return _AirLevel; }
            set
            {
                _AirLevel = value;
                RaisePropertyChanged("AirLevel");
            }
        }

        public ProfileNodeModel(int id)
        {
            // Goes through the property, so Id notifies; Duration, Temp and AirLevel stay zero
            // until set.
            Id = id;
        }
    }
}
