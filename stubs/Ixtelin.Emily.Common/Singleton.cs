// Stand-in for the maker's common library (Ixtelin.Emily.Common): one shared instance of T.
namespace Ixtelin.Emily.Common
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
