/*
 * Produces System.Drawing icons from an executable's embedded icons through Shell32 calls, or from
 * an image file converted in memory. Both executable overloads wrap a native handle with
 * Icon.FromHandle. The sized overload clones that icon so it can free every handle it received,
 * while the plain overload returns the icon still built over its handle. Image files are decoded
 * into a Bitmap, saved as PNG behind a hand-written header and reloaded as an Icon. Every public
 * method logs any exception through the shared static logger and returns null instead of throwing.
 */
namespace Ixtelin.GameScanner
{
    using Ixtelin.Emily.Common;
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public class ExtractIconFromFile
    {
        /// <summary>
        /// One logger, named after the declaring type and shared by all instances.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fills the two arrays with handles to large and small icons starting at nIconIndex and
        /// returns a count; each handle it hands back has to be released with DestroyIcon.
        /// </summary>
        [DllImport("Shell32", CharSet = CharSet.Auto, EntryPoint="ExtractIconEx")]
        private static extern int ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phIconLarge, IntPtr[] phIconSmall, int nIcons);
        [DllImport("user32.dll", SetLastError=true)]
        public static extern int DestroyIcon(IntPtr hIcon);
        [DllImport("shell32.dll", CharSet=CharSet.Auto)]
        private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);
        /// <summary>
        /// Returns the icon at index 0, or null when the call gives a zero handle or throws. The
        /// handle is not destroyed here, because the returned Icon is built directly over it.
        /// </summary>
        public System.Drawing.Icon ExtractIconFromExe(string file)
        {
            IntPtr handle = IntPtr.Zero;
            System.Drawing.Icon icon = null;
            try
            {
                handle = ExtractIcon(IntPtr.Zero, file, 0);
                if (handle != IntPtr.Zero)
                {
                    icon = System.Drawing.Icon.FromHandle(handle);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in ExtractIconFromExe");
                icon = null;
            }
            return icon;
        }

        /// <summary>
        /// When large is false the two arrays are passed in swapped positions, so hIconEx[0] always
        /// receives the requested size and smIconEx the other one; e.g. large=false puts the small
        /// icon in hIconEx[0].
        /// </summary>
        public System.Drawing.Icon ExtractIconFromExe(string file, bool large)
        {
            int iconCount = 0;
            System.Drawing.Icon icon = null;
            IntPtr[] hIconEx = new IntPtr[] { IntPtr.Zero };
            IntPtr[] smIconEx = new IntPtr[] { IntPtr.Zero };
            try
            {
                if (large)
                {
                    iconCount = ExtractIconEx(file, 0, hIconEx, smIconEx, 1);
                }
                else
                {
                    iconCount = ExtractIconEx(file, 0, smIconEx, hIconEx, 1);
                }
                // A positive count alone is not enough, because the requested slot can still hold
                // a zero handle.
                if ((iconCount > 0) && (hIconEx[0] != IntPtr.Zero))
                {
                    // Cloned so the returned icon does not depend on the handle that the finally
                    // block destroys.
                    icon = (System.Drawing.Icon) System.Drawing.Icon.FromHandle(hIconEx[0]).Clone();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in ExtractIconFromExe");
                icon = null;
            }
            finally
            {
                // Runs on success and on failure alike, freeing both the requested and the
                // unrequested icon so no handle from ExtractIconEx outlives the call.
                foreach (IntPtr h in hIconEx)
                {
                    if (h != IntPtr.Zero)
                    {
                        DestroyIcon(h);
                    }
                }
                foreach (IntPtr h in smIconEx)
                {
                    if (h != IntPtr.Zero)
                    {
                        DestroyIcon(h);
                    }
                }
            }
            return icon;
        }

        /// <summary>
        /// Builds an Icon that holds the bitmap as PNG data. It writes 22 header bytes, appends the
        /// PNG, then patches the PNG length into the header. Returns null, after logging, if saving
        /// or loading fails.
        /// </summary>
        private System.Drawing.Icon iconFromBitmap(System.Drawing.Bitmap SourceBitmap)
        {
            // Each dimension has to fit in one byte, so any size over 255 is written as 0; e.g. a
            // 256-pixel-wide bitmap gives width 0, while a 48-pixel one gives 48.
            byte width = (byte) ((SourceBitmap.Width > 0xff) ? 0 : SourceBitmap.Width);
            byte height = (byte) ((SourceBitmap.Height > 0xff) ? 0 : SourceBitmap.Height);
            System.Drawing.Icon icon = null;
            try
            {
                using (MemoryStream strm = new MemoryStream())
                {
                    // These 22 bytes form the fixed header; the 0x16 used below is this same
                    // count.
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(1);
                    strm.WriteByte(0);
                    strm.WriteByte(1);
                    strm.WriteByte(0);
                    strm.WriteByte(width);
                    strm.WriteByte(height);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(1);
                    strm.WriteByte(0);
                    strm.WriteByte(0x20);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(0x16);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    strm.WriteByte(0);
                    SourceBitmap.Save(strm, ImageFormat.Png);
                    // Length of the PNG alone, found by subtracting the 22 header bytes; e.g. a
                    // 1,046-byte stream gives 1,024.
                    long len = strm.Length - 0x16;
                    // Offset 14 is where four zero bytes were reserved. The length goes there
                    // lowest byte first, so 1,024 is written as 00 04 00 00.
                    strm.Seek(14L, SeekOrigin.Begin);
                    strm.WriteByte((byte) len);
                    strm.WriteByte((byte) (len >> 8));
                    strm.WriteByte((byte) (len >> 0x10));
                    strm.WriteByte((byte) (len >> 0x18));
                    // ToArray copies the whole buffer whatever the current position is, so the
                    // seek above does not cut short what the Icon reads.
                    using (MemoryStream iconStream = new MemoryStream(strm.ToArray()))
                    {
                        icon = new System.Drawing.Icon(iconStream);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in iconFromBitmap");
                icon = null;
            }
            return icon;
        }

        /// <summary>
        /// Loads any image the Bitmap class can decode and converts it with iconFromBitmap. Returns
        /// null when the file cannot be opened or decoded, or when the conversion itself yields
        /// null.
        /// </summary>
        public System.Drawing.Icon ExtractIconFromImage(string file)
        {
            System.Drawing.Icon icon = null;
            try
            {
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // The bitmap is nested inside the stream's using, so it is disposed before the
                    // stream it was read from is closed; a stream-backed Bitmap needs its stream
                    // while in use.
                    using (Bitmap sourceBitmap = new Bitmap(stream))
                    {
                        icon = this.iconFromBitmap(sourceBitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in ExtractIconFromImage");
                icon = null;
            }
            return icon;
        }
    }
}
