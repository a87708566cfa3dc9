/*
 * Windows releases that SystemInfo maps version numbers onto, else Unknown.
 */
namespace Ixtelin.Kel.Model.System
{
    public enum OSVersion
    {
        Unknown,
        XP,
        Vista,
        Seven,
        Eight,
        EightPointOne,
        Ten
    }
}
