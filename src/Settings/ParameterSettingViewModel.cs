/*
 * Backs a combo-box parameter editor that pairs an ISetting with a list of value/label tuples. The
 * constructor picks the initial selection from the setting's current integer value, and each Text
 * assignment writes back to Setting.Value. Text prefers the selected tuple's value, then a parsed
 * integer, then a label lookup. Until the ComboBox raises its Loaded command, SelectedItem ignores
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;

using Beldebex.Machine.Settings;
using GalaSoft.MvvmLight.Command;

using Beldebex.Language;

using Language = Beldebex.Language.Language;
using Timer = System.Timers.Timer;
using System.Windows.Controls;

namespace BraroTia.ViewModel.Settings
{
    public class ParameterSettingViewModel : Extention.ViewModelBaseEx
    {
            #region Properties

            public ISetting Setting { get; private set; }

            private string _Text;
            public string Text
            {
                get { return _Text; }
                set
                {
                    _Text = value;

                    // Without a setting nothing is written back, but the typed text is still kept.
                    if (Setting == null)
                        return;

                    // A selected item wins over the typed text; for example, text "12" with
                    // selection (5, "Five") stores 5.
                    if (SelectedItem != null)
                    {
                        Setting.Value = SelectedItem.Item1;
                    }else 
                    {
                        int i;
                        if (int.TryParse(_Text, out i))
                            Setting.Value = i;
                        else
                        {
                            // Non-numeric text is matched against the labels, and an unknown label
                            // stores 0.
                            var item = Values.Where(t => t.Item2 == value).FirstOrDefault();

                            Setting.Value = item != null ? item.Item1 : 0;
                        }
                    }
                    
                }
            }

            private Tuple<object, string> _SelectedItem;
            public Tuple<object, string> SelectedItem
            {
                get { return _SelectedItem; }
                set 
                { 
                    // Before the ComboBox is captured, null is ignored so the constructor's
                    // selection is not cleared; after that, null is accepted.
                    if(_ComboBox == null)
                    {
                        if (value == null)
                            return;
                    }
                    _SelectedItem = value;
                }
            }

            public List<Tuple<object, string>> Values { get; private set; }

            private ComboBox _ComboBox;

            private RelayCommand<RoutedEventArgs> _ComboBoxLoadedCommand;
            public RelayCommand<RoutedEventArgs> ComboBoxLoadedCommand
            {
                get 
                {
                    // The command is created once, on first read.
                    return _ComboBoxLoadedCommand ?? (_ComboBoxLoadedCommand =
                        new RelayCommand<RoutedEventArgs>(e =>
                        {
                            // Only the first Loaded source is kept; later events do not replace
                            // it.
                            if (_ComboBox == null)
                            {
                                _ComboBox = e.Source as ComboBox;
                            }
                            
                        }));
                }
            }

            public RelayCommand SetCommand { get; private set; }
            #endregion
            #region Constructor

        public ParameterSettingViewModel(ISetting setting, List<Tuple<object, string>> values, RelayCommand setCommand)
        {
            Setting = setting;
            Values = values;
            SetCommand = setCommand;

            // Setting.Value must be a boxed int when present; a missing setting or null value
            // counts as 0.
            int value = Setting != null && Setting.Value != null ? (int)Setting.Value : 0;
            // Every Item1 must also be a boxed int for this cast; for example, value 3 selects the
            // tuple whose Item1 is 3.
            var item = Values.Where(t => (int)t.Item1 == value).FirstOrDefault();

            // An unmatched value falls back to the first entry; an empty list yields null, which
            // the setter ignores.
            SelectedItem = item != null ? item : Values.FirstOrDefault();

        }
        #endregion
        #region Methods


        #endregion
    }
}
