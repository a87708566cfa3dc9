namespace Ixtelin.Kel.Model.System
{
    /// <summary>
    /// Sent when a native library crashed and wrote a minidump.
    /// </summary>
    public class NativeDllCrashMessage
    {
        public string MinidumpFilePath { get; set; }
    }
}
