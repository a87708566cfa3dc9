// Stand-in for the maker's WPF library (Ixtelin.WPF.Library): one shared instance of T.
namespace Ixtelin.WPF.Library
{
    public static class Singleton<T> where T : new()
    {
        private static readonly T instance = new T();

        public static T Instance
        {
            get { return instance; }
        }
    }
}
