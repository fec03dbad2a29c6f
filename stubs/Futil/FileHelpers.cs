// Stand-in for the maker's Futil library (not available): image thumbnails (System.Drawing,
// libgdiplus under Mono) and loading a plug-in object from an assembly file.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace Futil
{
    public static class ImageHelper
    {
        /// <summary>
        /// Writes a copy of the image scaled to width (aspect kept) in the source's format.
        /// Returns "" on success, else the error message.
        /// </summary>
        public static string CreateThumbnailImage(string sourcePath, string thumbnailPath, int width)
        {
            try
            {
                if (width <= 0)
                {
                    return "width must be positive";
                }
                using (Image source = Image.FromFile(sourcePath))
                {
                    int height = Math.Max(1, (int)Math.Round((double)source.Height * width / source.Width, MidpointRounding.AwayFromZero));
                    ImageFormat format = new ImageFormat(source.RawFormat.Guid);
                    using (Bitmap thumb = new Bitmap(width, height))
                    {
                        using (Graphics g = Graphics.FromImage(thumb))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(source, 0, 0, width, height);
                        }
                        thumb.Save(thumbnailPath, format);
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    public static class ReflectHelper
    {
        /// <summary>
        /// Loads the assembly at dllPath and creates an instance of typeFullName (public
        /// parameterless constructor).
        /// </summary>
        public static object GetObjectFromDll(string dllPath, string typeFullName)
        {
            if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
            {
                throw new FileNotFoundException("Plug-in assembly not found: " + dllPath, dllPath);
            }
            Assembly assembly = Assembly.LoadFrom(dllPath);
            Type type = assembly.GetType(typeFullName, false, true);
            if (type == null)
            {
                throw new TypeLoadException("Type \"" + typeFullName + "\" not found in " + dllPath + ".");
            }
            return Activator.CreateInstance(type);
        }
    }
}
