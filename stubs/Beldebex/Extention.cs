// Replacement for the maker's Beldebex.Extention library (not served anywhere).
using System;
using System.Windows.Threading;

namespace Beldebex.Extention.Classes
{
    public static class AppEx
    {
        /// <summary>
        /// The UI dispatcher; events that views handle are raised through it when it is set.
        /// </summary>
        public static Dispatcher CurrentDispatcher { get; set; }

        /// <summary>
        /// Raises an event through CurrentDispatcher when it is set, else at once.
        /// </summary>
        internal static void Raise(Action raise)
        {
            if (CurrentDispatcher != null)
            {
                RaiseOnDispatcher(raise);
            }
            else
            {
                raise();
            }
        }

        /// <summary>
        /// Apart from Raise, so that a runtime without WPF's dispatcher never compiles it.
        /// </summary>
        private static void RaiseOnDispatcher(Action raise) => CurrentDispatcher.Invoke(raise);
    }
}

namespace Beldebex.Extention.Tokens
{
    /// <summary>
    /// Messenger tokens shared by the view models.
    /// </summary>
    public static class MessengerToken
    {
        public static readonly string SelectDevice = nameof(SelectDevice);
        public static readonly string IsAutoReadPofile = nameof(IsAutoReadPofile);
        public static readonly string SelectedDeviceTempUnitChanged = nameof(SelectedDeviceTempUnitChanged);
    }
}
