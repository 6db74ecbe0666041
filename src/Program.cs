/*
 * Copies the clipboard's contents to files, one file per clipboard format, under an output folder.
 * Main calls PasteKnownTypes. That method first runs ResolveArgs, which sets the shared static
 * folder and knownTypes. It then tries each format name in turn on the clipboard's data object.
 * PasteContent maps each format to a subfolder and file extension, and SaveItAs writes streams
 * byte for byte and images through Image.Save, with bitmap formats re-encoded as PNG.
 * PasteImageProg, GetSaveName and GetFormatExtension form a separate path that saves only the
 * clipboard image, named after its raw format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace QuickClipboard
{
    static class Program
    {
        /// <summary>
        /// These are clipboard format names as GetData expects them, and the switch in PasteContent
        /// matches the same strings to pick file extensions.
        /// </summary>
        const string format_Preferred_DropEffect = "Preferred DropEffect";
        const string format_InShellDragLoop = "InShellDragLoop";
        const string format_Object_Descriptor = "Object Descriptor";
        const string format_PowerPoint_12_0_Internal_Theme = "PowerPoint 12.0 Internal Theme";
        const string format_PowerPoint_12_0_Internal_Color_Scheme = "PowerPoint 12.0 Internal Color Scheme";
        const string format_PowerPoint_12_0_Internal_Shapes = "PowerPoint 12.0 Internal Shapes";
        const string format_Art_GVML_ClipFormat = "Art::GVML ClipFormat";
        const string format_image_svg_xml = "image/svg+xml";
        const string format_PNG = "PNG";
        const string format_JFIF = "JFIF";
        const string format_GIF = "GIF";
        const string format_System_Drawing_Bitmap = "System.Drawing.Bitmap";
        const string format_Bitmap = "Bitmap";
        const string format_EnhancedMetafile = "EnhancedMetafile";
        const string format_MetaFilePict = "MetaFilePict";

        /// <summary>
        /// The output root is relative to the working directory unless the first argument replaces
        /// it.
        /// </summary>
        static string folder = "clipboard/";
        /// <summary>
        /// Formats are tried in this order, and a "t=" argument replaces the whole list.
        /// </summary>
        static List<string> knownTypes = new List<string>()
        {
            format_Preferred_DropEffect,
            format_InShellDragLoop,
            format_Object_Descriptor,
            format_PowerPoint_12_0_Internal_Theme,
            format_PowerPoint_12_0_Internal_Color_Scheme,
            format_PowerPoint_12_0_Internal_Shapes,
            format_Art_GVML_ClipFormat,
            format_image_svg_xml,
            format_PNG,
            format_JFIF,
            format_GIF,
            format_System_Drawing_Bitmap,
            format_Bitmap,
            format_EnhancedMetafile,
            format_MetaFilePict,
        };

        /// <summary>
        /// The main entry of the program.
        /// </summary>
        /// <param name="args">
        /// 0: the first arg is where the images will be saved to.
        /// </param>
        /// <returns>The code of executing process</returns>
        [STAThread]
        static int Main(string[] args)
        {
            // The exit code is 0 when every format succeeded, otherwise minus the number of
            // formats whose save threw.
            return PasteKnownTypes(args);
        }

        private static int PasteKnownTypes(string[] args)
        {
            // This must run before the loop, because it sets folder and knownTypes, which the
            // later steps read.
            ResolveArgs(args);
            int result = 0;

            // A null data object leaves the loop unrun and returns 0.
            var cdo = Clipboard.GetDataObject();

            if (cdo != null)
            {
                for (int i = 0, end = knownTypes.Count; i < end; i++)
                {
                    // A failure in one format does not stop the others, and each thrown exception
                    // lowers result by one; for example, two failures out of fifteen formats give
                    // -2.
                    try
                    {
                        PasteContent(knownTypes[i], cdo);
                    }
                    catch (Exception)
                    {
                        result -= 1;
                    }
                }
            }

            return result;
        }

        private static void PasteContent(string t, IDataObject cdo)
        {
            // A format the clipboard does not hold yields null here and is skipped without
            // counting as a failure.
            var ob = cdo.GetData(t);
            if (ob == null) return;

            switch (t)
            {
                // Image formats get a real extension inside a folder named after the format; for
                // example, PNG is written to clipboard/PNG/copied_data.png.
                case format_image_svg_xml:
                    SaveItAs(format_image_svg_xml, ".svg", ob);
                    break;
                case format_PNG:
                    SaveItAs(format_PNG, ".png", ob);
                    break;
                case format_JFIF:
                    SaveItAs(format_JFIF, ".jpg", ob);
                    break;
                case format_GIF:
                    SaveItAs(format_GIF, ".gif", ob);
                    break;
                case format_System_Drawing_Bitmap:
                    SaveItAs(format_System_Drawing_Bitmap, ".bmp", ob);
                    break;
                case format_Bitmap:
                    SaveItAs(format_Bitmap, ".bmp", ob);
                    break;
                default:
                    // Any other format name serves as both folder and suffix, each colon (not
                    // allowed in Windows paths) made "_". For example, "Object Descriptor" becomes
                    // "Object Descriptor/copied_dataObject Descriptor".
                    var name = t.Replace(':', '_');
                    SaveItAs(name, name, ob);
                    break;
            }
        }

        private static void SaveItAs(string relativeFolder, string extension, object target)
        {
            // The extension is appended right after "copied_data", so callers include the dot
            // themselves.
            var file = Path.Combine(folder, relativeFolder, $"copied_data{extension}");
            var fi = new FileInfo(file);
            if (!fi.Directory.Exists)
                fi.Directory.Create();
            // File.Open with OpenOrCreate does not truncate, so deleting first keeps bytes from an
            // older, longer file from trailing the new data.
            if (fi.Exists)
                fi.Delete();

            // Stream data is copied from the stream's current position without conversion.
            if (target is Stream stream)
            {
                using (var f = File.Open(fi.FullName, FileMode.OpenOrCreate))
                {
                    f.Position = 0;
                    stream.CopyTo(f);
                    f.Flush();
                }
            }
            else if (target is Image img)
            {
                // Because of the PNG fallback, a Bitmap format saved to a .bmp path holds
                // PNG-encoded data.
                var format = img.RawFormat;
                format = GetFormatFallback(format);
                img.Save(file, format);
            }
            else
            {
                // Objects that are neither streams nor images, such as strings, are only reported
                // and are not counted as failures.
                Console.WriteLine("Unknow Type met." + target.GetType().FullName);
            }
        }

        private static void ResolveArgs(string[] args)
        {
            // The first argument is always taken as the folder, even when it is itself a "t="
            // option.
            if (args != null && args.Length > 0)
            {
                folder = args[0];
            }
            foreach (var e in args)
            {
                // For example, "t=PNG,GIF" limits the run to the PNG and GIF formats.
                if (e.StartsWith("t="))
                {
                    SetKnownTypes(e.Substring(2));
                }
            }
        }

        private static void SetKnownTypes(string v)
        {
            // Only outer whitespace is trimmed, so "PNG, GIF" yields the entry " GIF", with a
            // leading space.
            knownTypes.Clear();
            v = v.Trim();
            knownTypes.AddRange(v.Split(','));
        }

        /// <summary>
        /// This holds the full path of the last image PasteImageProg saved, and that file is
        /// deleted before the next save in the same process.
        /// </summary>
        static string latest = string.Empty;
        /// <summary>
        /// It returns 0 when an image was saved, -1 when the clipboard has no image, and -2 on any
        /// exception. A "clc" argument clears the clipboard after a successful save.
        /// </summary>
        private static int PasteImageProg(string[] args)
        {
            string saveDir = "clipboard/";
            if (args != null && args.Length > 0)
            {
                saveDir = args[0];
            }

            List<string> argsList = new List<string>(args);

            try
            {
                if (Clipboard.ContainsImage())
                {
                    var img = Clipboard.GetImage();
                    if (File.Exists(latest))
                    {
                        File.Delete(latest);
                    }
                    var format = img.RawFormat;
                    // The name comes from the raw format before the fallback is applied, so a BMP
                    // image is written PNG-encoded to copied_image.bmp.
                    latest = GetSaveName(saveDir, format);

                    format = GetFormatFallback(format);
                    img.Save(latest, format);

                    if (argsList.Contains("clc"))
                    {
                        Clipboard.Clear();
                    }

                    return 0;
                }
                return -1;
            }
            catch
            {
                return -2;
            }
        }

        private static string GetSaveName(string dir, ImageFormat format)
        {
            // For example, a JPEG image gives copied_image.jpeg.
            string fileName = string.Format("copied_image.{0}", GetFormatExtension(format));

            FileInfo fi = new FileInfo(Path.Combine(dir, fileName));
            DirectoryInfo folder = fi.Directory;
            // Creating the directory here lets the later Save succeed on a fresh path.
            if (!folder.Exists)
                folder.Create();

            return fi.FullName;
        }

        /// <summary>
        /// Formats are compared by Guid. Both BMP and in-memory bitmap map to PNG, and any other
        /// format is returned unchanged.
        /// </summary>
        private static ImageFormat GetFormatFallback(ImageFormat format)
        {
            var guid = format.Guid;
            if (guid == ImageFormat.Bmp.Guid)
            {
                return ImageFormat.Png;
            }
            else if (guid == ImageFormat.MemoryBmp.Guid)
            {
                return ImageFormat.Png;
            }
            else
            {
                return format;
            }
        }

        private static string GetFormatExtension(ImageFormat format)
        {
            var guid = format.Guid;
            if (guid == ImageFormat.Bmp.Guid)
            {
                return "bmp";
            }
            else if (guid == ImageFormat.MemoryBmp.Guid)
            {
                return "mbmp";
            }
            else if (guid == ImageFormat.Emf.Guid)
            {
                return "emf";
            }
            else if (guid == ImageFormat.Wmf.Guid)
            {
                return "wmf";
            }
            else if (guid == ImageFormat.Gif.Guid)
            {
                return "gif";
            }
            else if (guid == ImageFormat.Jpeg.Guid)
            {
                return "jpeg";
            }
            else if (guid == ImageFormat.Png.Guid)
            {
                return "png";
            }
            else if (guid == ImageFormat.Tiff.Guid)
            {
                return "tiff";
            }
            else if (guid == ImageFormat.Exif.Guid)
            {
                return "exif";
            }
            else if (guid == ImageFormat.Icon.Guid)
            {
                return "ico";
            }
            else
            {
                // An unrecognized format gets the generic extension "pic".
                return "pic";
            }
        }
    }
}
