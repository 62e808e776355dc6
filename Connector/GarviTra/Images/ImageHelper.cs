/*
 * Singleton helper for images embedded as assembly resources: it loads bitmaps and icons from
 * manifest resources, cuts a fixed 80 by 40 tile out of a sprite sheet, and makes a greyscale copy
 * of a bitmap. The static loaders search Assembly.GetCallingAssembly, so the resource name must
 * exist in the assembly that called them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.IO;

namespace Zaltavex.GarviTra.Images
{
    public class ImageHelper
    {
        /// <summary>
        /// Read by GetIcon(string), whose indexer throws KeyNotFoundException for a name not
        /// present.
        /// </summary>
        private Dictionary<string, Image> m_icons = new Dictionary<string, System.Drawing.Image>();

        private Icon CreateIcon(Bitmap img)
        {
            return Icon.FromHandle(img.GetHicon());
        }
        // singleton
        private ImageHelper() { }
        public static ImageHelper Instance { get { return Nested.instance; } }
        /// <summary>
        /// The static constructor defers creating the instance until Nested is first reached
        /// through Instance.
        /// </summary>
        private class Nested { static Nested() { } internal static readonly ImageHelper instance = new ImageHelper(); }
        // singleton

        public void Initialize()
        {
        }

        public Image GetIcon(string name) { return m_icons[name]; }

        public Bitmap GetIcon(int x, int y)
        {
            Image img = GetImageFromResources(@"Zaltavex.ExchangeMigratorConsole.Resources.allicons.png");
            Bitmap icon = null;
            if(img != null)
            {
                icon = new Bitmap(80, 40, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(icon))
                {
                    // Tile x, y is read from source column x * 80 and row y * 50 + (y - 1) * 30,
                    // which is 80 * y - 30; x 2, y 1 reads the 80 by 40 area at 160, 50, and y 0
                    // starts at -30.
                    g.DrawImage(img, new Rectangle(0, 0, 80, 40), new Rectangle(x * 80, y * 50 + (y - 1) * 30, 80, 40), GraphicsUnit.Pixel);
                }
            }
            return icon;
        }

        /// <summary>
        /// Vytvorenie BitMapy z resources
        /// </summary>
        /// <param name="imageName"></param>
        /// <returns></returns>
        public static Image GetImageFromResources(string imageName)
        {
            // retrieve assembly ID
            Image returnVal = null;
            // Resources are looked up in the calling method's assembly; an unknown name makes the
            // stream null and the method return null.
            Assembly assembly = Assembly.GetCallingAssembly();
            if (assembly != null)
            {
                // retrieve image from resources and store to bitmap
                Stream stream = assembly.GetManifestResourceStream(imageName);
                if (stream != null)
                {
                    // The loaded image is copied, so the returned Bitmap does not need the
                    // source stream, which is disposed below.
                    using (Bitmap loaded = new Bitmap(stream))
                    {
                        returnVal = new Bitmap(loaded);
                    }
                    stream.Dispose();
                    stream = null;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Trying to get an icon from the calling assembly's resources
        /// </summary>
        /// <param name="iconName"></param>
        /// <returns></returns>
        public static Icon GetIconFromResources(string iconName)
        {
            // retrieve assembly ID
            Assembly assembly = Assembly.GetCallingAssembly();
            Icon returnVal = null;
            if (assembly != null)
            {
                // retrieve image from resources and store to bitmap
                Stream stream = assembly.GetManifestResourceStream(iconName);
                if (stream != null)
                {
                    // A missing resource name leaves the stream null and the result null.
                    returnVal = new Icon(stream);
                    stream.Dispose();
                    stream = null;
                }
            }
            return returnVal;
        }

        public static unsafe Bitmap ImageToGrey(Bitmap original)
        {
            Bitmap newBitmap = new Bitmap(original.Width, original.Height);

            // Both bitmaps are locked as 32-bit ARGB, four bytes per pixel in blue, green, red,
            // alpha order, whatever the original format; Stride gives each row's byte length,
            // which may include padding.
            BitmapData originalData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height),
                                                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData newData = newBitmap.LockBits(new Rectangle(0, 0, original.Width, original.Height),
                                                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            int channels = 4;

            for (int y = 0; y < original.Height; y++)
            {
                byte* originalRow = (byte*)originalData.Scan0 + (y * originalData.Stride);
                byte* newRow = (byte*)newData.Scan0 + (y * newData.Stride);
                for (int x = 0; x < original.Width; x++)
                {
                    // The weights 0.11, 0.59 and 0.30 add up to 1, so the sum stays within a byte;
                    // blue 100, green 200, red 50 give 11 + 118 + 15 = 144.
                    double b = (originalRow[x * channels]) * 0.11;
                    double g = (originalRow[x * channels + 1]) * 0.59;
                    double r = (originalRow[x * channels + 2]) * 0.30;

                    // The cast drops the fraction; the alpha byte is copied unchanged.
                    byte avgPixel = (byte)(b + g + r);
                    newRow[x * channels] = avgPixel;
                    newRow[x * channels + 1] = avgPixel;
                    newRow[x * channels + 2] = avgPixel;
                    newRow[x * channels + 3] = originalRow[x * channels + 3];
                }
            }

            // Both bitmaps must be unlocked before the new one is returned or the original is used
            // again.
            newBitmap.UnlockBits(newData);
            original.UnlockBits(originalData);

            return newBitmap;
        }
    }
}
