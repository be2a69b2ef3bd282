/*
 * Exercises TPageBuilder, TextureDefinition and DefComparer against real image files. Each test
 * instance gets its own temporary directory, created in the constructor and removed with its
 * contents in Dispose. MakeImage writes single-colour bitmaps, with an optional differently
 * coloured top quarter, so tests can check orientation by reading pixels back. BuildPage always
 * runs CreateTPage before ProcessUVs. The tests then check page growth, packing efficiency,
 * rotation, UV orientation, thumbnails, resizing, cropping, printed summaries, sort order,
 * power-of-two rounding and extension-based formats.
 */
namespace TPage.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using Xunit;

    public class TPageBuilderTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so concurrent instances never share a
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tpage-" + Guid.NewGuid().ToString("N"));

        public TPageBuilderTests()
        {
            Directory.CreateDirectory(this.dir);
        }

        public void Dispose()
        {
            // The recursive flag is required because the folder still holds the textures and pages
            // the test wrote.
            Directory.Delete(this.dir, true);
        }

        private string MakeImage(string name, int width, int height, Color color, Color? top = null)
        {
            string path = Path.Combine(this.dir, name);
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                    // The band covers height / 4 rows, so a 64x256 image gets 64 rows. With no top
                    // colour it repaints the same colour and the image stays uniform.
                    graphics.FillRectangle(new SolidBrush(top ?? color), 0, 0, width, height / 4);
                }
                // The format follows the extension, so a ".tif" name really produces TIFF data for
                // the resize test.
                bitmap.Save(path, TPageBuilder.GetImageFormat(path));
            }
            return path;
        }

        private TPageBuilder BuildPage(string page, params string[] textures)
        {
            TPageBuilder builder = new TPageBuilder();
            // Each path becomes a bare definition, so its resolution is still unset until
            // CreateTPage runs.
            builder.TextureDefinitionArray = Array.ConvertAll(textures, path => new TextureDefinition { Path = path });
            builder.CreateTPage(page);
            builder.ProcessUVs();
            return builder;
        }

        [Fact]
        public void CreateTPagePacksRotatesAndGrowsThePage()
        {
            string page = Path.Combine(this.dir, "page.bmp");
            // red fills the 256x128 page, green fits only rotated into the grown half, blue below it
            string green = this.MakeImage("green.bmp", 64, 256, Color.Lime, Color.Yellow);
            TPageBuilder builder = this.BuildPage(page,
                green,
                this.MakeImage("blue.bmp", 32, 32, Color.Blue),
                this.MakeImage("red.bmp", 256, 128, Color.Red));

            // Red alone fills 256x128, and green cannot fit beside it in either orientation, so
            // the page must double in height.
            Assert.Equal(new Size(256, 256), builder.resolution);
            // The used area is 32768 + 16384 + 1024 = 50176 pixels out of 65536, so the efficiency
            // is about 0.765625, checked to six decimals.
            Assert.Equal((256 * 128 + 64 * 256 + 32 * 32) / (256.0 * 256), builder.efficiency, 6);
            // Red and green share a longest side of 256, but red's shorter side (128) beats
            // green's (64), so green is expected second.
            TextureDefinition rotated = builder.TextureDefinitionList[1];
            Assert.Equal(green, rotated.Path);
            using (Bitmap saved = new Bitmap(page))
            {
                Assert.Equal(builder.resolution, saved.Size);
                foreach (TextureDefinition texture in builder.TextureDefinitionList)
                {
                    // Takes the midpoint of the UV rectangle and scales it to pixels.
                    int x = (int)((texture.UVs.Min.U + texture.UVs.Max.U) / 2 * saved.Width);
                    // V is flipped because it counts from the bottom. For example, V from 0.5 to 1
                    // has midpoint 0.75, which gives y = 0.25 × height.
                    int y = (int)((1 - (texture.UVs.Min.V + texture.UVs.Max.V) / 2) * saved.Height);
                    using (Bitmap source = new Bitmap(texture.Path))
                    {
                        // Green's centre row (128) lies below its yellow band, so both
                        // orientations should read lime there.
                        Assert.Equal(source.GetPixel(source.Width / 2, source.Height / 2).ToArgb(), saved.GetPixel(x, y).ToArgb());
                    }
                    Assert.Equal(texture == rotated, texture.Rotated);
                }
                // turned clockwise, green's yellow top ends at the right of its place
                Assert.Equal(Color.Yellow.ToArgb(), saved.GetPixel((int)(rotated.UVs.Max.U * saved.Width) - 8, 160).ToArgb());
            }
        }

        [Fact]
        public void ProcessUVsCountsUFromTheLeftAndVFromTheBottom()
        {
            TPageBuilder builder = this.BuildPage(Path.Combine(this.dir, "page.bmp"),
                this.MakeImage("top.bmp", 256, 128, Color.Red),
                this.MakeImage("bottom.bmp", 128, 128, Color.Blue));

            UVBounds top = builder.TextureDefinitionList[0].UVs;
            UVBounds bottom = builder.TextureDefinitionList[1].UVs;
            // A 256x128 texture on a 256x256 page fills the upper half, so its V range is 0.5 to
            // 1.
            Assert.Equal(new[] { 0.0, 0.5, 1.0, 1.0 }, new[] { top.Min.U, top.Min.V, top.Max.U, top.Max.V });
            Assert.Equal(new[] { 0.0, 0.0, 0.5, 0.5 }, new[] { bottom.Min.U, bottom.Min.V, bottom.Max.U, bottom.Max.V });
        }

        [Fact]
        public void CreateThumbnailHalvesA1024PageToABmp()
        {
            string page = Path.Combine(this.dir, "page.bmp");
            string thumbnail = Path.Combine(this.dir, "thumb.bmp");
            // A 1024x512 texture is already a power of two, so the page should be 1024x512 and the
            // thumbnail half of that.
            TPageBuilder builder = this.BuildPage(page, this.MakeImage("wide.bmp", 1024, 512, Color.Red));

            builder.CreateThumbnail(page, thumbnail);

            using (Image image = Image.FromFile(thumbnail))
            {
                Assert.Equal(new Size(512, 256), image.Size);
                Assert.Equal(ImageFormat.Bmp.Guid, image.RawFormat.Guid);
            }
        }

        [Fact]
        public void ResizeImageReplacesTheFileInItsFormat()
        {
            // A size that is not a power of two shows the scaling is exact: a factor of 0.5 gives
            // 100x50, and (50, 25) is its centre.
            string path = this.MakeImage("page.tif", 200, 100, Color.Blue);

            new TPageBuilder().ResizeImage(path, 0.5);

            using (Bitmap image = new Bitmap(path))
            {
                Assert.Equal(new Size(100, 50), image.Size);
                Assert.Equal(ImageFormat.Tiff.Guid, image.RawFormat.Guid);
                Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(50, 25).ToArgb());
            }
        }

        [Fact]
        public void CropImageCutsATextureOutByItsUVs()
        {
            string page = Path.Combine(this.dir, "page.bmp");
            TPageBuilder builder = this.BuildPage(page,
                this.MakeImage("top.bmp", 256, 128, Color.Red),
                this.MakeImage("bottom.bmp", 128, 128, Color.Blue));
            // The original bytes are kept to prove CropImage leaves the page file untouched.
            byte[] before = File.ReadAllBytes(page);
            UVBounds uvs = builder.TextureDefinitionList[1].UVs;

            string crop = builder.CropImage(page, uvs.Min.U, uvs.Min.V, uvs.Max.U, uvs.Max.V);

            try
            {
                using (Bitmap image = new Bitmap(crop))
                {
                    // UVs from 0 to 0.5 on a 256-pixel page give a 128-pixel square. Blue in both
                    // corners shows no red from the texture above.
                    Assert.Equal(new Size(128, 128), image.Size);
                    Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Color.Blue.ToArgb(), image.GetPixel(127, 127).ToArgb());
                }
                Assert.Equal(before, File.ReadAllBytes(page));
            }
            finally
            {
                File.Delete(crop);
            }
        }

        [Fact]
        public void PrintTextureDefinitionListNamesResolutionAndLocation()
        {
            TPageBuilder builder = new TPageBuilder();
            builder.TextureDefinitionArray = new[] { new TextureDefinition { Path = this.MakeImage("small.bmp", 64, 32, Color.Red) } };
            // Before CreateTPage the resolution reads 0 x 0 and no location is given. The expected
            // text uses "\n" line breaks.
            Assert.Contains("Texture: small.bmp\n  Resolution: 0 x 0\n  Not placed\n", builder.PrintTextureDefinitionList());

            builder.CreateTPage(Path.Combine(this.dir, "page.bmp"));

            Assert.Contains("Texture: small.bmp\n  Resolution: 64 x 32\n  Location: 0, 0\n", builder.PrintTextureDefinitionList());
        }

        [Fact]
        public void GetResolutionFromPathGivesThePixelSize()
        {
            TextureDefinition texture = new TextureDefinition { Path = this.MakeImage("texture.bmp", 300, 200, Color.Red) };

            // The same size is reported as a Point here and as a two-element int array by
            // GetResolution.
            Assert.Equal(new Point(300, 200), texture.GetResolutionFromPath());
            Assert.Equal(new[] { 300, 200 }, texture.GetResolution());
        }

        [Fact]
        public void DefComparerOrdersByLongerThenShorterSideDescending()
        {
            DefComparer comparer = new DefComparer();
            Func<int, int, TextureDefinition> def = (x, y) => new TextureDefinition { Resolution = new Point(x, y) };

            // Orientation is ignored, so a texture and its rotation compare equal.
            Assert.Equal(0, comparer.Compare(def(64, 256), def(256, 64)));
            // A longer side of 512 beats 256 even though the square has more area, so it sorts
            // first.
            Assert.Equal(-1, comparer.Compare(def(16, 512), def(256, 256)));
            // With equal longer sides of 256, the smaller shorter side (64 against 128) sorts
            // later.
            Assert.Equal(1, comparer.Compare(def(256, 64), def(128, 256)));
        }

        [Fact]
        public void GetPow2RoundsUpToAPowerOfTwo()
        {
            TPageBuilder builder = new TPageBuilder();

            // Values that are already powers of two, such as 1 and 512, stay unchanged, while 300
            // rounds up to 512.
            Assert.Equal(new[] { 1, 512, 512 }, new[] { builder.GetPow2(1), builder.GetPow2(300), builder.GetPow2(512) });
            // Each axis is rounded on its own: 300 becomes 512 and 200 becomes 256.
            Assert.Equal(new Point(512, 256), builder.GetContainingResolution(new Point(300, 200)));
        }

        [Fact]
        public void GetImageFormatFollowsTheExtension()
        {
            Assert.Equal(ImageFormat.Jpeg, TPageBuilder.GetImageFormat("page.jpg"));
            // The extension match ignores case.
            Assert.Equal(ImageFormat.Tiff, TPageBuilder.GetImageFormat("page.TIF"));
            Assert.Equal(ImageFormat.Bmp, TPageBuilder.GetImageFormat("page.bmp"));
        }

        [Fact]
        public void NullTextureDefinitionArrayClearsTheList()
        {
            TPageBuilder builder = new TPageBuilder();
            builder.TextureDefinitionArray = new[] { new TextureDefinition() };

            // Assigning null empties the list rather than leaving the earlier definition in place.
            builder.TextureDefinitionArray = null;

            Assert.Empty(builder.TextureDefinitionList);
        }
    }
}
