// Stand-in for the maker's storage library (Ixtelin.Storage): the preferences a spec is built from.
namespace Ixtelin.Storage
{
    /// <summary>The product whose folder holds the stored files.</summary>
    public enum Storage_Project
    {
        BACK,
        NAGA_LEVIATHAN
    }

    /// <summary>Per_User stores in the current user's own folder; the others for every user of the machine.</summary>
    public enum Storage_UserPreference
    {
        STANDARD,
        PER_BOOT,
        Per_User,
        ALL_USERS,
        All_User
    }

    public enum Storage_LoadPreference
    {
        Default,
        PROJECT_LOAD_IF,
        AlwaysFromFile
    }

    public enum Storage_SavePreference
    {
        Default,
        NORMAL,
        AlwaysToFile
    }
}
