/*
 * Value object for a shortcut with an executable path, a name and a start directory; equality and
 * hashing both cover all three strings.
 */
namespace Ixtelin.GameScanner
{
    public class SteamShortcut
    {
        public string ExePath { get; set; }

        public string Name { get; set; }

        public string StartDirectory { get; set; }

        protected bool Equals(SteamShortcut other)
        {
            // Ordinal comparison; a null field equals only null.
            return string.Equals(ExePath, other.ExePath) && string.Equals(Name, other.Name) && string.Equals(StartDirectory, other.StartDirectory);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match, so a subclass instance never equals a base instance.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((SteamShortcut)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null fields hash as 0, and each step multiplies by 397 before the XOR, wrapping
                // silently on overflow.
                int hashCode = this.ExePath != null ? this.ExePath.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (this.Name != null ? this.Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.StartDirectory != null ? this.StartDirectory.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
