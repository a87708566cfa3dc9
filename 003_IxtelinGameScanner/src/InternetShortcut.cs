/*
 * Holds a URL and an icon file path, with equality and hashing both defined over the two strings,
 * so instances with equal values match as set members or dictionary keys.
 */
namespace Ixtelin.GameScanner
{
    public class InternetShortcut
    {
        public string IconFile { get; set; }
        
        public string Url { get; set; }
        
        /// <summary>
        /// Ordinal comparison of both strings; a null field equals only null.
        /// </summary>
        protected bool Equals(InternetShortcut other)
        {
            return string.Equals(Url, other.Url) && string.Equals(IconFile, other.IconFile);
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
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((InternetShortcut)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null fields hash as 0, and the 397 multiplier mixes the two hashes, wrapping
                // without error on overflow.
                int hashCode = Url != null ? Url.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (IconFile != null ? IconFile.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
