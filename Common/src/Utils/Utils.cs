using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Waf.Applications;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace Common.Utils
{
    /// <summary>
    /// A collection agregating various utility functions to be used across the application
    /// </summary>
    public class StringUtils
    {
        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports with a hyphen, so
        /// "a:b?.png" becomes "a-b-.png". A null or empty name is returned unchanged.
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;

            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), "-"));
        }
    }
    public class Utils
    {
        /// <summary>
        /// Load a resource WPF-BAML cursor from the application. Returns null if the resource stream is not found.
        /// </summary>
        /// <param name="assembly">Name of the assembly holding the resource</param>
        /// <param name="resourcePath">Path of the resource, relative to the assembly root. Include the extension</param>
        /// <returns>The cursor, or null</returns>
        public static Cursor CreateCursorFromResource(string assembly, string resourcePath)
        {
            StreamResourceInfo info = Application.GetResourceStream(new Uri("pack://application:,,,/" + assembly + ";component/" + resourcePath));

            // Application.GetResourceStream returns null when no resource matches, so the caller
            // gets null rather than an exception.
            if (info == null)
                return null;
            using (info.Stream)
                return new Cursor(info.Stream);
        }

        /// <summary>
        /// Access to this dictionary is locked in StartTime. Any other code that touches it should
        /// take the same lock.
        /// </summary>
        private static Dictionary<string, TimeSpan> _timesDictionary = new Dictionary<string, TimeSpan>();
        private static long _startTime = 0;

        /// <summary>
        /// Set the current time instance as a starting point for all other time measurement methods
        /// Use this once before it in each scope
        /// </summary>
        public static void StartTime(bool clearValue = true)
        {
            // Ticks of the local wall clock. A later measurement taken against this value is
            // affected if the system clock changes in between.
            _startTime = DateTime.Now.Ticks;
            if (clearValue)
                lock (_timesDictionary) _timesDictionary.Clear();
        }
        public static void MeasureTime(string strName)
        {
        }
        public static bool IsDesignMode()
        {
            return DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }
        /// <summary>
        /// Returns null if the file cannot be read or decoded, because every exception is
        /// swallowed.
        /// </summary>
        public static BitmapImage LoadImage(String strFilePath)
        {
            BitmapImage bi = new BitmapImage();

            try
            {
                // The file is read fully into memory before decoding, so no handle stays open on
                // it afterwards.
                using (MemoryStream mstream = new MemoryStream(File.ReadAllBytes(strFilePath)))
                {
                    bi.BeginInit();
                    bi.StreamSource = mstream;
                    // OnLoad decodes during EndInit. Without it, the image would read from the
                    // MemoryStream after the using block has disposed it.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();

                    mstream.Position = 0;
                }
            }
            catch
            {
                bi = null;
            }

            return bi;
        }
        /// <summary>
        /// Always resolves inside the ImageBox assembly, whichever assembly calls it. Any failure
        /// to build or load the image gives null.
        /// </summary>
        public static BitmapImage LoadResourceImage(string resourcePath)
        {
            try
            {
                BitmapImage bi = new BitmapImage(new Uri("pack://application:,,,/ImageBox;component/" + resourcePath));
                return bi;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns false for a null image or for any exception. FileMode.Create overwrites an
        /// existing file.
        /// </summary>
        public static bool SavePNGImage(BitmapSource image, String strFilePath)
        {
            try
            {
                if (image == null)
                    return false;

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));

                using (var stream = new FileStream(strFilePath, FileMode.Create))
                    encoder.Save(stream);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
