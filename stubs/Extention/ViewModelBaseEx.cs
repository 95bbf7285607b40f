// Replacement for the maker's Extention library (not served anywhere): view model base with cached commands.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Extention
{
    public class ViewModelBaseEx : ViewModelBase
    {
        private readonly Dictionary<string, RelayCommand> _Commands = new Dictionary<string, RelayCommand>();

        public ViewModelBaseEx()
        {
            // A changed property may change what the commands can do.
            PropertyChanged += (s, e) =>
            {
                foreach (var command in _Commands.Values)
                {
                    command.RaiseCanExecuteChanged();
                }
            };
        }

        /// <summary>
        /// Builds the command of a key once; later calls return that instance.
        /// </summary>
        public RelayCommand GetCmd(string key, Func<bool> canExecute, Action execute)
        {
            if (!_Commands.TryGetValue(key, out var command))
            {
                command = canExecute == null ? new RelayCommand(execute) : new RelayCommand(execute, canExecute);
                _Commands[key] = command;
            }
            return command;
        }

        public RelayCommand GetCmd(string key, Action execute) => GetCmd(key, null, execute);

        public RelayCommand GetCmd(Action execute, [CallerMemberName] string key = null) => GetCmd(key, null, execute);
    }
}
