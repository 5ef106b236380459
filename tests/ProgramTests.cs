/*
 * Runs the converter's Main by reflection inside xUnit tests. Each test gets a fresh temporary
 * directory and makes it the process's current directory, so the relative input and output names
 * that Main is given land there. Tests draw small PNGs with System.Drawing, run Main with argument
 * lists, then check the output byte lengths and leading bytes, and compare decoded images pixel by
 * pixel against their sources. Parallel runs are disabled because both the static fields and the
 * current directory are shared by the whole process.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Program keeps its palette and error buffers in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C64VideoConverter.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Main is non-public and static, so it is found with these binding flags. Any exception it
        /// throws reaches the test wrapped in a TargetInvocationException.
        /// </summary>
        private static readonly MethodInfo Main = Type.GetType("C64VideoConverter.Program, C64VideoConverter")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        // Palette entries 0 (black), 1 (white), 2 (red), 5 (green) and 6 (blue).
        private static readonly Color[] Palette =
        {
            Color.FromArgb(0, 0, 0), Color.FromArgb(255, 255, 255), Color.FromArgb(104, 55, 43),
            Color.FromArgb(88, 141, 67), Color.FromArgb(53, 40, 121)
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder
        /// under the temp path.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string oldDir = Environment.CurrentDirectory;

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            // The previous directory is restored first, so the temporary one is no longer the
            // current directory when it is deleted with everything in it.
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(dir, true);
        }

        private static void Run(params string[] args)
        {
            // The whole string array goes in as the single element of the parameter array,
            // matching Main(string[]).
            Main.Invoke(null, new object[] { args });
        }

        private string Draw(string name, int width, int height, Func<int, int, Color> pixel)
        {
            string path = Path.Combine(dir, name);
            // The parent directory is created so that names such as frames/Scene00000.png work
            // without a separate setup step.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, pixel(x, y));
                bitmap.Save(path);
            }
            return path;
        }

        // Four colours in vertical bands, so the first pixels met are black, white, red, green.
        private string DrawHiRes(string name, bool bands = true)
        {
            // With bands, x / 40 over 160 columns gives indexes 0 to 3, so the colours are black,
            // white, red and green. Without bands, y / 24 over 96 rows gives the same four colours
            // as horizontal stripes. The % 4 keeps the fifth Palette entry, blue, out of both
            // layouts.
            return Draw(name, 160, 96, (x, y) => Palette[(bands ? x / 40 : y / 24) % 4]);
        }

        // The decoded image must equal the source, but for the cell columns whose first bytes hold
        // the colour indexes.
        private static void AssertSamePixels(string expected, string actual, int skipped)
        {
            using (var a = new Bitmap(expected))
            using (var b = new Bitmap(actual))
            {
                // Sizes must match before any pixel is read. Only columns from skipped onwards are
                // compared, on every row.
                Assert.Equal(a.Size, b.Size);
                for (int y = 0; y < a.Height; y++)
                    for (int x = skipped; x < a.Width; x++)
                        Assert.Equal(a.GetPixel(x, y).ToArgb(), b.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void PatternWritesFibonacciNumbersMostSignificantByteFirst()
        {
            Run("g", "pattern.bin");

            var bytes = File.ReadAllBytes("pattern.bin");
            // 1920 bytes make 240 eight-byte numbers. The 13th term, 377, is 1 * 256 + 121, hence
            // the bytes 1, 121 at the end of its big-endian form.
            Assert.Equal(1920, bytes.Length);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 2 }, bytes.Take(16));
            // The 13th term is 377.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 121 }, bytes.Skip(12 * 8).Take(8));
        }

        [Fact]
        public void ImageBecomesOneFrameStartingWithItsPaletteIndexes()
        {
            Run(DrawHiRes("image.png"), "image.bin");

            var bytes = File.ReadAllBytes("image.bin");
            Assert.Equal(3840, bytes.Length);
            // These are the palette indexes of black, white, red and green, in the order the bands
            // meet them.
            Assert.Equal(new byte[] { 0, 1, 2, 5 }, bytes.Take(4));

            // A fifth colour is left out of the palette.
            Run(Draw("five.png", 160, 96, (x, y) => Palette[x / 32]), "five.bin");

            // x / 32 makes five bands here, yet the first four bytes are unchanged, so blue does
            // not push out any earlier colour.
            bytes = File.ReadAllBytes("five.bin");
            Assert.Equal(3840, bytes.Length);
            Assert.Equal(new byte[] { 0, 1, 2, 5 }, bytes.Take(4));
        }

        [Fact]
        public void BinBecomesThePngThatWentIn()
        {
            string image = DrawHiRes("image.png");
            Run(image, "image.bin");
            Run("image.bin");

            // The round trip writes its decoded image beside the input as image.bin.png.
            AssertSamePixels(image, "image.bin.png", 4);
        }

        [Fact]
        public void DupWritesTheSameFrameCountTimes()
        {
            string image = DrawHiRes("image.png");
            Run(image, "single.bin");
            Run("d", image, "dup.bin", "3");

            var single = File.ReadAllBytes("single.bin");
            var dup = File.ReadAllBytes("dup.bin");
            // Each frame is 3840 bytes. Every copy in dup.bin must equal the single-frame output
            // byte for byte.
            Assert.Equal(3 * 3840, dup.Length);
            for (int i = 0; i < 3; i++)
                Assert.Equal(single, dup.Skip(i * 3840).Take(3840));
        }

        [Fact]
        public void HiResFolderThenScenesShowEachFrame()
        {
            string first = DrawHiRes(Path.Combine("frames", "Scene00000.png"));
            string second = DrawHiRes(Path.Combine("frames", "Scene00001.png"), false);
            Run("frames", "video.bin", "1", "0", "96", "0");
            Run("a", "video.bin");

            Assert.Equal(2 * 3840, new FileInfo("video.bin").Length);
            // Each frame starts with its four colour indexes written four times: two cells.
            AssertSamePixels(first, Path.Combine("out", "scene0.png"), 8);
            // Scene files are named by each frame's byte offset: 0 for the first and 3840 for the
            // second.
            AssertSamePixels(second, Path.Combine("out", "scene3840.png"), 8);
        }

        [Fact]
        public void OutputStartsEmptyWhenTheFileIsThere()
        {
            DrawHiRes(Path.Combine("frames", "Scene00000.png"));
            DrawHiRes(Path.Combine("frames", "Scene00001.png"), false);
            Run("frames", "video.bin", "1", "0", "96", "0");
            var longer = File.ReadAllBytes("video.bin");
            Run("frames", "video.bin", "5", "0", "96", "0");

            // The second run leaves exactly one frame, equal to the first frame of the earlier
            // two-frame output. The file was therefore replaced, not appended to.
            Assert.Equal(longer.Take(3840), File.ReadAllBytes("video.bin"));
        }

        [Fact]
        public void MulticolourFolderThenScenesKeepTheCellColours()
        {
            string frame = Draw(Path.Combine("frames", "Scene00000.png"), 320, 80,
                (x, y) => Palette[1 + (x / 8 + y / 8 + (x % 8 < 4 ? 0 : 1)) % 4]);
            Run("frames", "video.bin", "1", "0", "80", "1");
            Run("m", "video.bin");

            Assert.Equal(4000, new FileInfo("video.bin").Length);
            using (var source = new Bitmap(frame))
            using (var scene = new Bitmap(Path.Combine("out", "scene0.png")))
            {
                Assert.Equal(new Size(160, 80), scene.Size);
                for (int y = 0; y < 80; y++)
                    for (int x = 0; x < 160; x++)
                        Assert.Equal(source.GetPixel(x * 2, y).ToArgb(), scene.GetPixel(x, y).ToArgb());
            }
        }

        [Fact]
        public void RgbFolderWritesMulticolourFramesOfPaletteIndexes()
        {
            Draw(Path.Combine("frames", "Scene00001.png"), 160, 80, (x, y) => Color.FromArgb(x * 255 / 159, y * 3, 90));
            Draw(Path.Combine("frames", "Scene00002.png"), 160, 80, (x, y) => Color.FromArgb(200 - y * 2, x, 180));
            Run("r", "frames", "video.bin", "1", "80");

            var bytes = File.ReadAllBytes("video.bin");
            // Each frame is 4000 bytes, so two scenes give 8000.
            Assert.Equal(2 * 4000, bytes.Length);
            // The third cell colours of each row are the 40 bytes after the 360 others.
            for (int row = 0; row < 20; row++)
                Assert.All(bytes.Skip(row * 400 + 360).Take(40), b => Assert.InRange(b, 0, 15));
        }

        private static Color[] Pixels(Bitmap bitmap)
        {
            // Pixels are listed row by row, with index i = x + y * width.
            return Enumerable.Range(0, bitmap.Width * bitmap.Height)
                .Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)).ToArray();
        }

        [Fact]
        public void QuantizeSavesA160x80ImageOfPaletteColours()
        {
            string image = Draw("photo.png", 200, 100, (x, y) => Color.FromArgb(x, y * 2, 255 - x));
            Run("q", image);

            using (var result = new Bitmap(image + ".png"))
            {
                var palette = new[]
                {
                    0x000000, 0xFFFFFF, 0x68372B, 0x70A4B2, 0x6F3D86, 0x588D43, 0x352879, 0xB8C76F,
                    0x6F4F25, 0x433900, 0x9A6759, 0x444444, 0x6C6C6C, 0x9AD284, 0x6C5EB5, 0x959595
                };
                Assert.Equal(new Size(160, 80), result.Size);
                // The mask drops alpha, so only the RGB value is looked up among the 16 colours.
                Assert.All(Pixels(result), c => Assert.Contains(c.ToArgb() & 0xFFFFFF, palette));
            }
        }

        [Fact]
        public void DitherKeepsTheBrightnessOfAFlatDarkImage()
        {
            string image = Draw("dark.png", 160, 80, (x, y) => Color.FromArgb(40, 40, 40));
            Run("q", image);

            using (var result = new Bitmap(image + ".png"))
                Assert.InRange(Pixels(result).Average(c => (c.R + c.G + c.B) / 3.0), 37, 44);
        }
    }
}
