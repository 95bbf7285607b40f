// Replacement for the maker's Beldebex.Language library (not served anywhere). The texts ship with the
// app as Languages/<Language>.txt, one "key=text" a line.
using System;
using System.Collections.Generic;
using System.IO;

namespace Beldebex.Language
{
    public enum Language
    {
        Chinese,
        English
    }

    public class LanguageChangedEventHandler : EventArgs
    {
        public LanguageChangedEventHandler(Language language)
        {
            Language = language;
        }

        public Language Language { get; }
    }

    public class LanguageManager
    {
        private Dictionary<string, string> _Texts;
        private Language _Language;

        /// <summary>
        /// The manager last created, for library parts that show text.
        /// </summary>
        internal static LanguageManager Instance { get; private set; }

        public event EventHandler<LanguageChangedEventHandler> Changed;

        public LanguageManager()
        {
            _Texts = Load(_Language);
            Instance = this;
        }

        public Language Language
        {
            get { return _Language; }
            set
            {
                _Language = value;
                _Texts = Load(value);
                Changed?.Invoke(this, new LanguageChangedEventHandler(value));
            }
        }

        /// <summary>
        /// The text of a key in the current language; an unknown key gives the key itself.
        /// </summary>
        public string GetStringValue(string key)
        {
            return _Texts.TryGetValue(key, out var text) ? text : key;
        }

        private static Dictionary<string, string> Load(Language language)
        {
            var texts = new Dictionary<string, string>();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", language + ".txt");
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                    {
                        texts[line.Substring(0, i).Trim()] = line.Substring(i + 1).Replace("\\n", "\n");
                    }
                }
            }
            return texts;
        }
    }
}
