// Stand-in for the maker's WPF library (Ixtelin.WPF.Library): values shared across the program by name.
using System.Collections.Concurrent;

namespace Ixtelin.WPF.Library
{
    public class DataRepository
    {
        private static readonly DataRepository defaultRepository = new DataRepository();
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public static DataRepository Default
        {
            get { return defaultRepository; }
        }

        /// <summary>Null for a name that was never set.</summary>
        public object this[string key]
        {
            get
            {
                object value;
                return values.TryGetValue(key, out value) ? value : null;
            }
            set { values[key] = value; }
        }
    }
}
