/*
 * Declares one string-to-string conversion; SteamCmdProcessor passes its result to a JSON
 * deserializer.
 */
namespace Ixtelin.GameScanner
{
    public interface ISteamDataToJsonConvertSerializer
    {
    	string Convert(string input);
    }
}
