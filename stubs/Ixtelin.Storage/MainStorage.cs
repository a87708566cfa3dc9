// Stand-in for the maker's storage library (Ixtelin.Storage): the product that the process stores for.
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    public class MainStorage
    {
        public static MainStorage Instance
        {
            get { return Singleton<MainStorage>.Instance; }
        }

        public Storage_Project Project { get; set; }
    }
}
