// Stand-in for the maker's WPF library (Ixtelin.WPF.Library): a store of named settings.
namespace Ixtelin.WPF.Library
{
    public interface ISettings
    {
        object this[string propertyName] { get; set; }

        void Save();
    }
}
