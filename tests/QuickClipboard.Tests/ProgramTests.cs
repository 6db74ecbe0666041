/*
 * These tests run QuickClipboard's entry point end to end. Run seeds the clipboard with
 * format/value pairs inside a fresh AppDomain, runs the program assembly there with the given
 * arguments, and brings the captured console text back before unloading the domain. PutOnClipboard
 * and KeepOutput exchange data with Run only through the domain data slots "items", "writer" and
 * "output", so Run must call them in this order: set the data, put it on the clipboard, execute,
 * then keep the output. Each test then checks the exit code and the files written under its own
 * temp folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace QuickClipboard.Tests
{
    /// <summary>
    /// Runs QuickClipboard's Main in a fresh AppDomain per test: Mono's X11 clipboard carries
    /// custom formats only within one process, and Main keeps its folder and format list in static
    /// fields. All tests stay in this one class so that no two use the clipboard at once.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// randomly named temp folder.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // The delete is recursive, so it also removes the format subfolders the program
            // creates.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Puts the format/value pairs on the clipboard inside a new domain and runs the program
        /// there. A byte[] goes on as a MemoryStream and a Size as a Bitmap of that size read from
        /// BMP data, so that its raw format is Bmp.
        /// </summary>
        static int Run(string[] args, object[] formatsAndValues, out string output)
        {
            var domain = AppDomain.CreateDomain("QuickClipboard", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // The callbacks are static and run in the other domain, so the pairs reach them
                // only through this data slot.
                domain.SetData("items", formatsAndValues);
                domain.DoCallBack(PutOnClipboard);
                // The returned int is the program's exit code, which the tests assert on.
                int result = domain.ExecuteAssemblyByName("QuickClipboard", args);
                // The StringWriter lives in the child domain, so its text must be copied out as a
                // string after the program runs and before the domain is unloaded.
                domain.DoCallBack(KeepOutput);
                output = (string)domain.GetData("output");
                return result;
            }
            finally
            {
                // Unloading throws away the program's static folder and format list, so the next
                // test starts fresh.
                AppDomain.Unload(domain);
            }
        }

        static void PutOnClipboard()
        {
            var items = (object[])AppDomain.CurrentDomain.GetData("items");
            var data = new DataObject();
            // Even indexes hold format names and odd indexes hold values, so an odd-length array
            // throws an IndexOutOfRangeException.
            for (int i = 0; i < items.Length; i += 2)
            {
                var value = items[i + 1];
                if (value is byte[] bytes)
                    value = new MemoryStream(bytes);
                else if (value is Size size)
                {
                    var bmp = new MemoryStream();
                    new Bitmap(size.Width, size.Height).Save(bmp, ImageFormat.Bmp);
                    value = new Bitmap(bmp);
                }
                data.SetData((string)items[i], value);
            }
            // Passing true asks for the data to stay on the clipboard after this code returns.
            Clipboard.SetDataObject(data, true);
            var output = new StringWriter();
            // Console output is redirected before the program starts in this same domain, so
            // everything it prints is captured.
            Console.SetOut(output);
            AppDomain.CurrentDomain.SetData("writer", output);
        }

        static void KeepOutput()
        {
            var domain = AppDomain.CurrentDomain;
            domain.SetData("output", domain.GetData("writer").ToString());
        }

        [Fact]
        public void DumpsEachPresentFormatUnderClipboardFolder()
        {
            var png = new byte[] { 1, 2, 3, 250 };
            var descriptor = new byte[] { 9, 8, 7 };
            var previous = Environment.CurrentDirectory;
            // With no arguments the program writes relative to the current directory, so the test
            // points it at the temp folder and the finally block restores the old directory.
            Environment.CurrentDirectory = dir;
            int result;
            string output;
            try
            {
                result = Run(new string[0], new object[]
                {
                    "PNG", png,
                    "Object Descriptor", descriptor,
                    "Art::GVML ClipFormat", descriptor,
                    "System.Drawing.Bitmap", new Size(5, 3),
                    "Preferred DropEffect", "move",
                }, out output);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }

            var root = Path.Combine(dir, "clipboard");
            Assert.Equal(0, result);
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(root, "PNG", "copied_data.png")));
            Assert.Equal(descriptor, File.ReadAllBytes(
                Path.Combine(root, "Object Descriptor", "copied_dataObject Descriptor")));
            // "::" is written as "__" in both the folder and the file name. A format with no known
            // extension is saved as "copied_data" followed by the format name.
            Assert.Equal(descriptor, File.ReadAllBytes(
                Path.Combine(root, "Art__GVML ClipFormat", "copied_dataArt__GVML ClipFormat")));
            using (var saved = Image.FromFile(Path.Combine(root, "System.Drawing.Bitmap", "copied_data.bmp")))
            {
                // The bitmap is expected to be stored as PNG data even though the file is named
                // .bmp.
                Assert.Equal(ImageFormat.Png.Guid, saved.RawFormat.Guid);
                Assert.Equal(new Size(5, 3), saved.Size);
            }
            // A string value is only reported on the console, so its format folder is created but
            // left empty.
            Assert.Contains("Unknow Type met.System.String", output);
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "Preferred DropEffect")));
        }

        [Fact]
        public void FolderAndFormatListComeFromArguments()
        {
            var gif = new byte[] { 71, 73, 70 };
            var outDir = Path.Combine(dir, "out");

            // "t=GIF,JFIF" limits which formats are dumped, so the PNG item is skipped and only a
            // GIF folder is created.
            int result = Run(new[] { outDir, "t=GIF,JFIF" },
                new object[] { "PNG", new byte[] { 1 }, "GIF", gif }, out _);

            Assert.Equal(0, result);
            Assert.Equal(new[] { "GIF" }, Array.ConvertAll(Directory.GetDirectories(outDir), Path.GetFileName));
            Assert.Equal(gif, File.ReadAllBytes(Path.Combine(outDir, "GIF", "copied_data.gif")));
        }

        [Fact]
        public void ReturnsMinusTheNumberOfFailedFormats()
        {
            var file = Path.Combine(dir, "a-file");
            File.WriteAllText(file, "");

            // The folder argument is an existing file, so both formats are expected to fail,
            // giving a result of -2.
            int result = Run(new[] { file },
                new object[] { "PNG", new byte[] { 1 }, "GIF", new byte[] { 2 } }, out _);

            Assert.Equal(-2, result);
        }
    }
}
