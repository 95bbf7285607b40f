/*
 * Maps a setting view model to the category label shown in the settings view. Profile groups read
 * "Curve", Parameter groups read "Parameter", and Common or any other group type reads "General".
 * Any value that is not an ISettingViewModel gives an empty string.
 */
using BraroTia.ViewModel.Settings;
using System;
using System.Windows.Data;

namespace BraroTia.View.Settings
{
    public class SettingCategoryIdToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ISettingViewModel vm = value as ISettingViewModel;
            if (vm == null)
            {
                return "";
            }
            string ret = "";
            switch(vm.GroupType)
            {
                case SettingGroupType.Profile:
                    ret = "Curve";
                    break;
                case SettingGroupType.Parameter:
                    ret = "Parameter";
                    break;
                case SettingGroupType.Common:
                default:
                    ret = "General";
                    break;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter; a two-way binding fails when it writes
            // back.
            throw new NotSupportedException();
        }
    }
}
