namespace TPage.Example
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Does the host application's part with TPageBuilder: packs the textures onto one page,
    /// prints where each went and its UVs, writes the preview thumbnail and applies the output
    /// factor.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe PAGE FACTOR TEXTURE...");
                return 2;
            }

            string page = Path.GetFullPath(args[0]);
            double factor = double.Parse(args[1], CultureInfo.InvariantCulture);

            TPageBuilder builder = new TPageBuilder();
            builder.TextureDefinitionArray = args.Skip(2)
                .Select(path => new TextureDefinition { Path = Path.GetFullPath(path) })
                .ToArray();

            builder.CreateTPage(page);
            builder.ProcessUVs();
            builder.PrintTextureDefinitionList(true);
            builder.PrintUVs();

            string thumbnail = Path.Combine(Path.GetDirectoryName(page), Path.GetFileNameWithoutExtension(page) + "_thumb.bmp");
            builder.CreateThumbnail(page, thumbnail);
            Console.WriteLine("Thumbnail: {0}", thumbnail);

            builder.ResizeImage(page, factor);
            using (Image resized = Image.FromFile(page))
            {
                Console.WriteLine("Page: {0} ({1} x {2})", page, resized.Width, resized.Height);
            }

            return 0;
        }
    }
}
