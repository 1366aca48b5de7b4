/*
 * Extension helpers for file-system work, image conversion and settings persistence, each logging
 * failures through Log.Event and mostly returning false, null or an empty string rather than
 * throwing. Directory helpers copy or empty folder trees, the image helpers fix orientation and
 * turn a Bitmap into PNG bytes, a frozen BitmapImage or a saved file, and the two Save overloads
 * serialize settings objects as indented JSON into the same roaming appsettings.json. The path
 * helpers answer existence, lock and directory-shape questions without touching file contents. The
 * methods share no state, so they can be called in any order.
 */
using Common.Helpers;
using Common.Settings;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;
using SharedEnums = Common.Shared.SharedEnums;
using Uri = System.Uri;

namespace Common.Extensions
{
    public static class FileExtensions
    {
        /// <summary>
        /// Empties targetDir by deleting its top-level files first and then each subdirectory with
        /// its whole contents; the directory itself survives unless canDeleteItself is set. A
        /// failure partway returns false with whatever was already deleted staying gone.
        /// </summary>
        public static bool DeleteAll(this string targetDir, bool canDeleteItself = false, bool canLog = true)
        {
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    if (canLog)
                    {
                        Log.Event("Cannot find directory: " + targetDir, SharedEnums.LogLevel.Error);
                    }

                    return false;
                }

                DirectoryInfo info = new DirectoryInfo(targetDir);

                foreach (FileInfo file in info.GetFiles())
                {
                    file.Delete();
                }

                foreach (DirectoryInfo dir in info.GetDirectories())
                {
                    dir.Delete(true);
                }

                if (canDeleteItself)
                {
                    info.Delete(true);
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    Log.Event("Cannot delete the existing file in the directory: " + targetDir, ex, SharedEnums.LogLevel.Error);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors the tree by building every destination folder before copying files, so each
        /// File.Copy target directory already exists; destination paths come from swapping the
        /// sourcePath prefix text for targetPath, and existing files are overwritten.
        /// </summary>
        public static void CopyFilesRecursively(this string sourcePath, string targetPath)
        {
            Directory.CreateDirectory(targetPath);

            foreach (var dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            foreach (var newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
            }
        }

        /// <summary>
        /// Copies files at this level, then recurses into each subfolder with a matching name under
        /// targetDir, so nested trees are copied depth-first.
        /// </summary>
        public static void CopyTo(this string sourceDir, string targetDir, bool canLog = true)
        {
            try
            {
                if (!Directory.Exists(sourceDir))
                {
                    if (canLog)
                    {
                        Log.Event("Cannot find directory: " + sourceDir, SharedEnums.LogLevel.Error);
                    }

                    return;
                }

                Directory.CreateDirectory(targetDir);

                foreach (string file in Directory.GetFiles(sourceDir))
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }

                foreach (string folder in Directory.GetDirectories(sourceDir))
                {
                    // The recursive call always passes true for canLog, so nested failures log
                    // even when the caller asked for silence; any exception stops the whole copy
                    // at the outer catch.
                    folder.CopyTo(Path.Combine(targetDir, Path.GetFileName(folder)), true);
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    Log.Event("Cannot copy all files from folder: " + targetDir, ex, SharedEnums.LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Rotates or flips the image in place and returns the same instance, so the caller sees
        /// the pixels change on the object it passed in.
        /// </summary>
        public static Image NormalizeOrientation(this Image image)
        {
            int imageOrientation = 274;

            // Images that do not carry this property id are returned untouched.
            if (Array.IndexOf(image.PropertyIdList, imageOrientation) <= -1)
            {
                return image;
            }

            // Only the first byte of the property value is read as the orientation code.
            int exifOrientation = image.GetPropertyItem(imageOrientation).Value[0];

            // Codes outside 1 to 8 are left alone, and the property is kept.
            if (exifOrientation is < 1 or > 8)
            {
                return image;
            }

            // Code 1 has no case and falls through unchanged, yet the property is still removed
            // below; code 6, for example, applies a 90-degree rotation with no flip.
            switch (exifOrientation)
            {
                case 2:
                {
                    image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    break;
                }
                case 3:
                {
                    image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                }
                case 4:
                {
                    image.RotateFlip(RotateFlipType.Rotate180FlipX);
                    break;
                }
                case 5:
                {
                    image.RotateFlip(RotateFlipType.Rotate90FlipX);
                    break;
                }
                case 6:
                {
                    image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                }
                case 7:
                {
                    image.RotateFlip(RotateFlipType.Rotate270FlipX);
                    break;
                }
                case 8:
                {
                    image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                }
            }

            // Removing the property means a second call finds no id and returns at once, so the
            // image is not rotated twice.
            image.RemovePropertyItem(imageOrientation);

            return image;
        }

        /// <summary>
        /// Round-trips the bitmap through an in-memory PNG; a null bitmap or a failed conversion
        /// gives null.
        /// </summary>
        public static BitmapImage ToBitmapImage(this Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }

            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, ImageFormat.Png);
                    // The stream must be rewound after Save, or the decoder would start reading at
                    // its end.
                    memory.Position = 0;

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memory;
                    // OnLoad makes the decoder read the whole stream during EndInit, which lets
                    // the using block dispose the MemoryStream afterwards.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    // Freezing makes the image read-only so it can be used from threads other than
                    // the one that built it.
                    bitmapImage.Freeze();
                    return bitmapImage;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot convert bitmap to bitmap image", ex, SharedEnums.LogLevel.Error);
            }

            return null;
        }

        /// <summary>
        /// Writes the settings to the roaming Data\appsettings.json, replacing any earlier content;
        /// returns false if the file cannot be created or written.
        /// </summary>
        public static bool Save(this SimsAppSettings settings)
        {
            try
            {
                string userJsonFilePath = WindowHelpers.GetAppDataRoamingPath("Data", "appsettings.json");

                try
                {
                    // A failure to create the empty file is reported on its own and stops before
                    // serialization.
                    if (!File.Exists(userJsonFilePath))
                    {
                         FileStream fileStream = File.Create(userJsonFilePath);
                         fileStream.Flush();
                         fileStream.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Event("Cannot create appsettings.json file", ex, SharedEnums.LogLevel.Error);
                    return false;
                }

                string jsonData = JsonConvert.SerializeObject(settings, Formatting.Indented);

                // The writer opens the file without append, so the new JSON replaces the old text
                // entirely.
                using (StreamWriter streamWriter = new StreamWriter(userJsonFilePath))
                {
                    streamWriter.Write(jsonData);
                    streamWriter.Flush();
                    streamWriter.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot save appsettings.json", ex, SharedEnums.LogLevel.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same flow as the other Save overload and the same target file, so whichever settings
        /// type is saved last is what the file holds.
        /// </summary>
        public static bool Save(this EnrolmentAppSettings settings)
        {
            try
            {
                string userJsonFilePath = WindowHelpers.GetAppDataRoamingPath("Data", "appsettings.json");

                try
                {
                    if (!File.Exists(userJsonFilePath))
                    {
                        FileStream fileStream = File.Create(userJsonFilePath);
                        fileStream.Flush();
                        fileStream.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Log.Event("Cannot create appsettings.json file", ex, SharedEnums.LogLevel.Error);
                    return false;
                }

                string jsonData = JsonConvert.SerializeObject(settings, Formatting.Indented);

                using (StreamWriter streamWriter = new StreamWriter(userJsonFilePath))
                {
                    streamWriter.Write(jsonData);
                    streamWriter.Flush();
                    streamWriter.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot save appsettings.json", ex, SharedEnums.LogLevel.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encodes as PNG and returns the bytes, or null if saving throws; a null bitmap also ends
        /// up in the catch.
        /// </summary>
        public static byte[] ToBytes(this Bitmap bitmap)
        {
            try
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    bitmap.Save(memory, ImageFormat.Png);
                    byte[] bitmapBytes = memory.ToArray();
                    return bitmapBytes;
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot convert bitmap to byte[]", ex, SharedEnums.LogLevel.Error);
                return null;
            }
        }

        public static bool IsFileExists(this string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Returns the bare name only for a file that exists; a missing file or a directory path
        /// gives an empty string.
        /// </summary>
        public static string ToFileName(this string filePath)
        {
            if (File.Exists(filePath))
            {
                return Path.GetFileName(filePath);
            }

            return string.Empty;
        }

        /// <summary>
        /// For a URL whose path is /images/a.png this yields a.png; when the path has no file part,
        /// or the text is not a valid absolute URI, the input is returned as is.
        /// </summary>
        public static string ToUrlFileName(this string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string filename = System.IO.Path.GetFileName(uri.LocalPath);

                return filename.IsNullOrWhiteSpace() ? url : filename;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get url file name", ex, SharedEnums.LogLevel.Error);
                return url;
            }
        }

        /// <summary>
        /// Loads the whole file into a new MemoryStream positioned at zero, so the file handle is
        /// released before returning; a missing file or any error gives null.
        /// </summary>
        public static MemoryStream ToMemoryStream(this string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                using FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new MemoryStream(new BinaryReader(stream).ReadBytes((int)stream.Length));
            }
            catch (Exception ex)
            {
                Log.Event("Cannot get memory stream from file path: '" + filePath + "'", ex, SharedEnums.LogLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Decides by what exists on disk first, and only for paths that exist as neither directory
        /// nor file guesses from the text's shape.
        /// </summary>
        public static bool IsDirectory(this string path)
        {
            if (path.IsNullOrWhiteSpace())
            {
                Log.Event("The directory is empty", SharedEnums.LogLevel.Warning);
                return false;
            }

            path = path.Trim();

            if (Directory.Exists(path))
            {
                return true;
            }

            if (File.Exists(path))
            {
                return false;
            }

            // A trailing separator marks a directory, so a missing path ending in a backslash
            // returns true.
            if (new[] { Path.DirectorySeparatorChar.ToString(), Path.AltDirectorySeparatorChar.ToString() }.Any(x => path.EndsWith(x)))
            {
                return true;
            }

            // Otherwise a missing path ending in report.txt has an extension and returns false,
            // while one ending in logs has none and returns true.
            return Path.GetExtension(path).IsNullOrWhiteSpace();
        }

        /// <summary>
        /// Writes the bitmap as fileName plus .png under path, creating the folder when needed; a
        /// folder of out and a name of photo give out\photo.png, and failure returns an empty
        /// string.
        /// </summary>
        public static string SaveFile(this Bitmap bitmap, string path, string fileName)
        {
            if (bitmap == null)
            {
                Log.Event("Cannot save the NULL file", SharedEnums.LogLevel.Warning);
                return string.Empty;
            }

            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string imagePath = Path.Combine(path, fileName) + ".png";
                bitmap.Save(imagePath, ImageFormat.Png);
                return imagePath;
            }
            catch (Exception ex)
            {
                Log.Event("Cannot save bitmap to path: '" + path + "'", ex, SharedEnums.LogLevel.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// A missing file returns isSkipFileExistence, which by default is true, so a file that is
        /// not there counts as locked unless the caller passes false.
        /// </summary>
        public static bool IsFileLocked(this string filePath, bool isSkipFileExistence = true)
        {
            if (!File.Exists(filePath))
            {
                return isSkipFileExistence;
            }

            return IsFileLocked(new FileInfo(filePath));
        }

        /// <summary>
        /// This function use to checking the files are locked or not
        /// </summary>
        /// <param name="file">the file path</param>
        /// <returns>return TRUE if the file is locked, otherwise FALSE</returns>
        public static bool IsFileLocked(this FileInfo file)
        {
            // Opening with FileShare.None fails with an IOException while any other handle is
            // open; other exception types, such as denied access, are not caught and reach the
            // caller.
            try
            {
                using FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }
    }
}
