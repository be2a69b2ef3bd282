/*
 * Packs a list of image files into one texture page (atlas) and works out each image's UV bounds
 * on that page. CreateTPage reads every file's size and sorts the list longest side first with
 * DefComparer. It then places each texture in the first free rectangle of a space list that can
 * hold it, trying a 90° rotation or doubling the page along its shorter side when nothing fits,
 * and draws the texture into a growing bitmap. The page is saved in a format chosen from the save
 * path's extension. CreateTPage sets resolution, which ProcessUVs and CreateThumbnail read, so it
 * must run before either of them.
 */
namespace TPage
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;

    /// <summary>
    /// A point in normalized texture space; ProcessUVs expresses it as a fraction of the page size.
    /// </summary>
    public class UVCoord
    {
        public double U;
        public double V;
    }

    /// <summary>
    /// Corner pair of a texture's area on the page, with Min at the lower-left because ProcessUVs
    /// flips V.
    /// </summary>
    public class UVBounds
    {
        public UVCoord Min = new UVCoord();
        public UVCoord Max = new UVCoord();
    }

    /// <summary>
    /// Face indices grouped under one Handle; Handle stays -1 unless the creator sets it.
    /// </summary>
    public class ObjectFaces
    {
        public List<int> FaceList;
        public int Handle = -1;

        public ObjectFaces()
        {
            this.FaceList = new List<int>();
        }
    }

    public class UVElement
    {
        public List<int> FaceList = new List<int>();
        public UVBounds Bounds = new UVBounds();
    }

    public class ObjectUVElements
    {
        public int Handle = -1;
        public List<UVElement> UVElementList = new List<UVElement>();
    }

    /// <summary>
    /// One source image and where it ended up on the page; Location and Placed are internal and are
    /// written by FitTexture.
    /// </summary>
    public class TextureDefinition
    {
        public List<ObjectFaces> ObjectFaceList;
        public List<ObjectUVElements> ObjectUVElementList;
        public string Path;
        /// <summary>
        /// Footprint on the page: after a successful rotation, X and Y hold the swapped size, not
        /// the file's own width and height.
        /// </summary>
        public Point Resolution;
        /// <summary>
        /// Top-left pixel of the texture on the page, in image coordinates with Y growing downward.
        /// </summary>
        internal Point Location;
        public UVBounds UVs;
        public bool Rotated;
        internal bool Placed;

        public TextureDefinition()
        {
            this.ObjectFaceList = new List<ObjectFaces>();
            this.ObjectUVElementList = new List<ObjectUVElements>();
        }

        /// <summary>
        /// Copies the given indices into a new ObjectFaces entry; each call adds a separate entry,
        /// even for a handle already in the list.
        /// </summary>
        public void AppendObjectFaceList(int InHandle, int[] InFaceList)
        {
            ObjectFaces objectFaces = new ObjectFaces {
                Handle = InHandle
            };
            foreach (int face in InFaceList)
            {
                objectFaces.FaceList.Add(face);
            }
            this.ObjectFaceList.Add(objectFaces);
        }

        public int[] GetResolution()
        {
            return new int[] { this.Resolution.X, this.Resolution.Y };
        }

        /// <summary>
        /// Loads the whole image only to read its size, disposes it, and caches the size in
        /// Resolution.
        /// </summary>
        public Point GetResolutionFromPath()
        {
            System.Drawing.Image image = System.Drawing.Image.FromFile(this.Path);
            Point point = new Point(image.Width, image.Height);
            image.Dispose();
            this.Resolution = point;
            return point;
        }
    }

    /// <summary>
    /// Sorts in descending order by the longer side, then by the shorter side, ignoring
    /// orientation: 512x32 sorts before 256x256, and 256x64 compares equal to 64x256.
    /// </summary>
    public class DefComparer : IComparer<TextureDefinition>
    {
        public int Compare(TextureDefinition a, TextureDefinition b)
        {
            int aLongSide;
            int aShortSide;
            if (a.Resolution.Y > a.Resolution.X)
            {
                aLongSide = a.Resolution.Y;
                aShortSide = a.Resolution.X;
            }
            else
            {
                aLongSide = a.Resolution.X;
                aShortSide = a.Resolution.Y;
            }
            int bLongSide;
            int bShortSide;
            if (b.Resolution.Y > b.Resolution.X)
            {
                bLongSide = b.Resolution.Y;
                bShortSide = b.Resolution.X;
            }
            else
            {
                bLongSide = b.Resolution.X;
                bShortSide = b.Resolution.Y;
            }
            if (aLongSide > bLongSide)
            {
                return -1;
            }
            if (bLongSide > aLongSide)
            {
                return 1;
            }
            if (aShortSide > bShortSide)
            {
                return -1;
            }
            if (bShortSide > aShortSide)
            {
                return 1;
            }
            return 0;
        }
    }

    public class TPageBuilder
    {
        // testing targets
        public List<TextureDefinition> TextureDefinitionList = new List<TextureDefinition>();
        public string testString = "Welcome to TPage Builder";
        
        // old TPage functionality moved over
        private int maxXResolution;
        private int maxYResolution;
        private int totalPixels;

        // public members used by the viewer
        public System.Drawing.Size resolution;
        /// <summary>
        /// Share of the page covered by textures, between 0 and 1, written by CalculateEfficiency.
        /// </summary>
        public double efficiency;

        // need to have a TextureDefinitionList public member to GENERATE
        // a TextureDefinitionList, NOT to SET it
        // use this on the way in, and use the former on the way out
        public TextureDefinition[] TextureDefinitionArray
        {
            // The getter returns a new array snapshot, so editing that array does not change the
            // list.
            get { return this.TextureDefinitionList.ToArray(); }
            set
            {
                // The setter replaces the whole list; a null value leaves the list empty.
                this.TextureDefinitionList.Clear();
                foreach(TextureDefinition cur in value ?? new TextureDefinition[0])
                    this.TextureDefinitionList.Add(cur);
            } 
        }

        /// <summary>
        /// Builds a text summary of every texture; a location is printed only for textures that
        /// FitTexture placed.
        /// </summary>
        public string PrintTextureDefinitionList(bool WriteToConsole = false)
        {
            string printString = "TextureList\n";

            foreach (TextureDefinition t in this.TextureDefinitionList)
            {
                printString += "Texture: " + Path.GetFileName(t.Path);
                printString += "\n  Resolution: " + t.Resolution.X + " x " + t.Resolution.Y;

                if (t.Placed) printString += "\n  Location: " + t.Location.X + ", " + t.Location.Y;
                else printString += "\n  Not placed";

                printString += "\n";
            }

            if (WriteToConsole) System.Console.WriteLine(printString);

            return printString;
        }

        /// <summary>
        /// Rounds each axis up to a power of two on its own, so 300x100 becomes 512x128.
        /// </summary>
        public Point GetContainingResolution(Point resolution)
        {
            Point containingResolution = new System.Drawing.Point
            {
                X = this.GetPow2(resolution.X),
                Y = this.GetPow2(resolution.Y)
            };

            return containingResolution;
        }

        public int GetPow2(int num)
        {
            // Computes 2^ceil(log2 num): 300 gives log2 ≈ 8.23, which rounds up to 9, so the
            // result is 512; 1 gives 2^0 = 1.
            return Convert.ToInt32(Math.Pow(2.0, Math.Ceiling(Math.Log(Convert.ToDouble(num)) / Math.Log(2.0))));
        }

        public void ProcessTextureDefinitionList()
        {
            System.Drawing.Image image;
            
            // Overwrites each Resolution with the file's real size, which also undoes any swap
            // left by an earlier rotation.
            foreach (TextureDefinition curDef in this.TextureDefinitionList)
            {
                image = System.Drawing.Image.FromFile(curDef.Path);
                curDef.Resolution.X = image.Width;
                curDef.Resolution.Y = image.Height;
                image.Dispose();

                totalPixels += curDef.Resolution.X * curDef.Resolution.Y;
                if (curDef.Resolution.X > this.maxXResolution) this.maxXResolution = curDef.Resolution.X;
                if (curDef.Resolution.Y > this.maxYResolution) this.maxYResolution = curDef.Resolution.Y;
            }

            // Sorting largest first lets CreateTPage size the starting page from element 0 and
            // fill big areas before they get fragmented.
            this.TextureDefinitionList.Sort(new DefComparer());
        }

        public void CreateTPage(string TextureSavePath, bool colorSpaces = false)
        {
            List<Rectangle> spaceList = new List<Rectangle>();

            this.ProcessTextureDefinitionList();

            // The starting page just contains the largest texture; an empty list makes this index
            // throw.
            Point containingSize = this.GetContainingResolution(this.TextureDefinitionList[0].Resolution);
            System.Drawing.Image image = new System.Drawing.Bitmap(containingSize.X, containingSize.Y);

            Rectangle r = new Rectangle();
            r.X = 0;
            r.Y = 0;
            r.Width = containingSize.X;
            r.Height = containingSize.Y;
            // The whole starting page begins as one free rectangle.
            spaceList.Add(r);

            foreach (TextureDefinition td in this.TextureDefinitionList)
            {
                bool fits = this.FitTexture(td, spaceList);

                // Allows at most seven rounds for each texture; each round tries a rotation, then
                // doubles one side of the page and tries again.
                for (int i = 1; !fits && i < 8; i++)
                {
                    // first try and seeing whether or not it fits rotated
                    if (td.Resolution.X != td.Resolution.Y)
                    {
                        this.RotateAndFit(td, spaceList, ref fits);
                    }

                    if (!fits)
                    {
                        // Grows the shorter side, or Y when the sides are equal, so the page stays
                        // near square: 512x512 becomes 512x1024, then 1024x1024.
                        if (containingSize.Y <= containingSize.X)
                        {
                            // Called with the size before doubling, so the new free rectangle
                            // covers exactly the half that is being added.
                            this.ExtendSpaceList(spaceList, false, containingSize.X, containingSize.Y);
                            containingSize.Y *= 2;
                        }
                        else
                        {
                            this.ExtendSpaceList(spaceList, true, containingSize.X, containingSize.Y);
                            containingSize.X *= 2;
                        }

                        // ExtendImage disposes the old bitmap, so only the returned image may be
                        // used from here on.
                        image = this.ExtendImage(image, new Size(containingSize.X, containingSize.Y));
                        fits = this.FitTexture(td, spaceList);

                        if (!fits && td.Resolution.X != td.Resolution.Y)
                        {
                            this.RotateAndFit(td, spaceList, ref fits);
                        }
                    }
                }
                
                // Each texture is drawn as soon as it is placed; a rotated texture's file is
                // turned 90° clockwise so it matches the swapped Resolution.
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
                System.Drawing.Image curTextureImage = System.Drawing.Image.FromFile(td.Path);
                if (td.Rotated) curTextureImage.RotateFlip(RotateFlipType.Rotate90FlipNone);

                graphics.DrawImage(curTextureImage, td.Location.X, td.Location.Y, td.Resolution.X, td.Resolution.Y);
                graphics.Dispose();
                curTextureImage.Dispose();
            }

            ImageFormat format = GetImageFormat(TextureSavePath);
            image.Save(TextureSavePath, format);
            // Stores the final page size for ProcessUVs and CreateThumbnail, then sums the free
            // rectangles left over to get efficiency.
            this.resolution = image.Size;
            image.Dispose();
            this.CalculateEfficiency(spaceList);
            System.Console.WriteLine("Texture Page Efficiency: {0:0.0%}", this.efficiency);
        }

        /// <summary>
        /// Swaps width and height, marks the texture rotated and tries to fit it. If that fails, it
        /// restores the original size and leaves Rotated false, because the flag was set to true
        /// just before.
        /// </summary>
        private void RotateAndFit(TextureDefinition texDef, List<Rectangle> spaceList, ref bool fits)
        {
            var tempRes = texDef.Resolution.X;
            texDef.Resolution.X = texDef.Resolution.Y;
            texDef.Resolution.Y = tempRes;
            texDef.Rotated = true;
            fits = FitTexture(texDef, spaceList);

            if (!fits)
            {
                texDef.Resolution.Y = texDef.Resolution.X;
                texDef.Resolution.X = tempRes;
                texDef.Rotated = !texDef.Rotated; // rotate it back (not necessary, but good to be consistent)
            }
        }

        /// <summary>
        /// Adds a free rectangle the size of the old page, beside it when X is extended or below it
        /// otherwise: a 512x256 page extended in Y gets a 512x256 rectangle at (0,256). Free
        /// rectangles are never merged, so a texture must fit inside a single one.
        /// </summary>
        private void ExtendSpaceList(List<Rectangle> slist, bool xExtended, int XResolution, int YResolution)
        {
            Rectangle r = new Rectangle();

            if (xExtended)
            {
                r.X = XResolution;
                r.Y = 0;
            }
            else
            {
                r.X = 0;
                r.Y = YResolution;
            }

            r.Width = XResolution;
            r.Height = YResolution;

            slist.Add(r);
        }

        /// <summary>
        /// Copies the existing pixels unscaled into the top-left of a larger blank bitmap, then
        /// disposes the input bitmap.
        /// </summary>
        private System.Drawing.Image ExtendImage(System.Drawing.Image imgToExtend, Size newSize)
        {
            Bitmap targetSizeBitmap = new Bitmap(newSize.Width, newSize.Height);

            using(Graphics graphics = Graphics.FromImage(targetSizeBitmap))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(imgToExtend, 0, 0, imgToExtend.Width, imgToExtend.Height);
            }
            imgToExtend.Dispose();

            return targetSizeBitmap;
        }

        public void PrintSpaceList(List<Rectangle> spaceList)
        {
            System.Console.WriteLine("\nSpaceList");
            foreach(Rectangle s in spaceList)
            {
                System.Console.WriteLine("Location: [{0}, {1}]\tSize: [{2}, {3}]", s.X, s.Y, s.Width, s.Height);
            }
        }

        /// <summary>
        /// Finds the furthest right and bottom edges over all free rectangles. Point.IsEmpty is
        /// true while both values are zero, so the first rectangle seeds the result.
        /// </summary>
        private Point GetMaxExtents(List<Rectangle> spaceList)
        {
            Point maxExtents = new System.Drawing.Point();
            int curMaxX;
            int curMaxY;

            foreach (Rectangle curSpace in spaceList)
            {
                curMaxX = curSpace.Location.X + curSpace.Width;
                curMaxY = curSpace.Location.Y + curSpace.Height;

                if (maxExtents.IsEmpty) maxExtents = new Point(curMaxX, curMaxY);

                if (curMaxX > maxExtents.X) maxExtents.X = curMaxX;
                if (curMaxY > maxExtents.Y) maxExtents.Y = curMaxY;
            }

            return maxExtents;
        }

        /// <summary>
        /// Places the texture at the top-left corner of the first free rectangle, in list order,
        /// that can hold it. It then splits the leftover area guillotine-style into a strip to the
        /// right, as tall as the texture, and a strip below, as wide as the whole space. Example: a
        /// 256x128 texture in a 512x512 space at (0,0) leaves (256,0) 256x128 and (0,128) 512x384.
        /// </summary>
        private bool FitTexture(TextureDefinition texDef, List<Rectangle> spaceList)
        {
            bool retVal = false;
            Point tempLocation;

            // loop through the spaces available, starting from the top of the list
            foreach (Rectangle space in spaceList)
            {
                // check if this space is where the texture will fit
                if (texDef.Resolution.X <= space.Width && texDef.Resolution.Y <= space.Height)
                {
                    // if so, add a space where the texture wasn't
                    retVal = true;
                    texDef.Location = space.Location;
                    texDef.Placed = true;

                    Point maxExtent = this.GetMaxExtents(spaceList);

                    // extended one over
                    Rectangle sXExt = new Rectangle();
                    sXExt.Width = space.Width - texDef.Resolution.X;
                    tempLocation = new Point
                    {
                        X = space.Location.X + texDef.Resolution.X,
                        Y = space.Location.Y
                    };

                    sXExt.Location = tempLocation;
                    sXExt.Height = texDef.Resolution.Y;

                    // A strip with zero width or height is not added, so an exact fit leaves no
                    // empty entries behind.
                    if (sXExt.Width > 0) spaceList.Add(sXExt);

                    // extended up one
                    Rectangle sYExt = new Rectangle();
                    sYExt.Height = space.Height - texDef.Resolution.Y;
                    tempLocation = new Point
                    {
                        X = space.Location.X,
                        Y = space.Location.Y + texDef.Resolution.Y
                    };

                    sYExt.Location = tempLocation;
                    sYExt.Width = space.Width;
                    if (sYExt.Height > 0) spaceList.Add(sYExt);

                    // Rectangle is a struct, so this removes the first entry equal in value. The
                    // new strips go to the end of the list, so older spaces are tried first next
                    // time.
                    spaceList.Remove(space);
                }

                // The list changed during the foreach above; breaking here keeps the enumerator
                // from running on after the change, which would throw.
                if (retVal) break;
            }

            return retVal;
        }

        /// <summary>
        /// Scales the page to fit within 512 pixels using a whole-number divisor taken from the
        /// larger ratio: 2048x1024 gives factors 4 and 2, so the thumbnail is 512x256. Because it
        /// reads resolution, the thumbnail's size comes from the last CreateTPage call rather than
        /// from texturePath.
        /// </summary>
        public void CreateThumbnail(string texturePath, string thumbPath)
        {
            Size tempWindow = this.resolution;
            const int MAXTHUMBRES = 512;

            if (tempWindow.Width > MAXTHUMBRES || tempWindow.Height > MAXTHUMBRES)
            {
                int tempFactorX = tempWindow.Width / MAXTHUMBRES;
                int tempFactorY = tempWindow.Height / MAXTHUMBRES;

                if (tempFactorY > tempFactorX)
                {
                    tempWindow.Width /= tempFactorY;
                    tempWindow.Height /= tempFactorY;
                }
                else
                {
                    tempWindow.Width /= tempFactorX;
                    tempWindow.Height /= tempFactorX;
                }
            }
            
            System.Drawing.Image img = new Bitmap(tempWindow.Width, tempWindow.Height);
            System.Drawing.Image original = System.Drawing.Image.FromFile(texturePath);

            using (Graphics gr = Graphics.FromImage(img))
                gr.DrawImage(original, 0, 0, tempWindow.Width, tempWindow.Height);

            img.Save(thumbPath, ImageFormat.Bmp);
            img.Dispose();
            original.Dispose();
        }

        /// <summary>
        /// Converts each pixel Location into page fractions and flips V to a bottom-left origin.
        /// Example: on a 1024x512 page, a 256x128 texture at (256,128) gets U from 0.25 to 0.5 and
        /// V from (512-128-128)/512 = 0.5 to 0.75. Rotated textures get bounds for their swapped
        /// footprint.
        /// </summary>
        public void ProcessUVs()
        {
            double resX = Convert.ToDouble(this.resolution.Width);
            double resY = Convert.ToDouble(this.resolution.Height);

            double height, width;
            UVBounds tempBounds;

            foreach (TextureDefinition txDef in this.TextureDefinitionList)
            {
                tempBounds = new UVBounds();
                width = txDef.Resolution.X;
                height = txDef.Resolution.Y;

                // min
                tempBounds.Min.U = txDef.Location.X / resX; // u stays the same
                tempBounds.Min.V = (resY - txDef.Location.Y - height) / resY; // notice the y flip

                // max
                tempBounds.Max.U = (txDef.Location.X + width) / resX; // u stays the same
                tempBounds.Max.V = (resY - txDef.Location.Y) / resY; // notice the y flip

                txDef.UVs = tempBounds;
            }
        }

        /// <summary>
        /// Reads UVs from every texture, so ProcessUVs must run first, or the null UVs field
        /// throws.
        /// </summary>
        public void PrintUVs()
        {
            Console.WriteLine("UV Bounds\n");
            string rotText;

            foreach (TextureDefinition txDef in this.TextureDefinitionList)
            {
                rotText = "";
                if (txDef.Rotated)
                {
                    rotText = "this sucker is rotated\n";
                }
                Console.WriteLine("{0}\nmin:({1}, {2})\tmax({3}, {4})\n{5}", 
                                  Path.GetFileName(txDef.Path),
                                  txDef.UVs.Min.U, 
                                  txDef.UVs.Min.V, 
                                  txDef.UVs.Max.U, 
                                  txDef.UVs.Max.V,
                                  rotText);
            }
        }

        /// <summary>
        /// Efficiency is 1 minus free area over page area: a 1024x1024 page with 262144 free pixels
        /// gives 0.75.
        /// </summary>
        public void CalculateEfficiency(List<Rectangle> spaceList)
        {
            // The resolution of my TPage
            double totalPixels = Convert.ToDouble(this.resolution.Height * this.resolution.Width);
            double wastedPixels = 0;

            // add up all the pixels inside the spaces in the list
            foreach (Rectangle r in spaceList)
            {
                wastedPixels += r.Height * r.Width;
            }

            this.efficiency = 1.0 - (wastedPixels / totalPixels);
        }

        /// <summary>
        /// The extension is lower-cased before matching, so ".PNG" and ".png" both give PNG.
        /// </summary>
        public static ImageFormat GetImageFormat(string path)
        {
            // .jpg, .jpeg, .png and .tif are recognised; everything else is saved as BMP.
            switch (Path.GetExtension(path).ToLower())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;

                case ".png":
                    return ImageFormat.Png;

                case ".tif":
                    return ImageFormat.Tiff;

                default:
                    return ImageFormat.Bmp;

            }
        }

        public void ResizeImage(string imagePath, double factor)
        {
            Image image = Image.FromFile(imagePath);
            // New dimensions are truncated toward zero: a 300x201 image at factor 0.5 becomes
            // 150x100.
            Size newSize = new Size((int)(image.Width * factor), (int)(image.Height * factor));
            Image curTextureImage = new Bitmap(image, newSize);
            
            // get the current filetype
            ImageFormat imageFormat = GetImageFormat(imagePath);

            // save the resized image to a temporary location so as not to overwrite the old image
            string tempImage = Path.GetTempFileName();
            curTextureImage.Save(tempImage, imageFormat);
            // Image.FromFile keeps the file locked while the image is alive, so it is disposed
            // before File.Delete touches the same path.
            image.Dispose();

            // delete the old file
            File.Delete(imagePath);

            // save the resized image to the original filename
            curTextureImage.Save(imagePath, imageFormat);

            // delete the temp file
            File.Delete(tempImage);

            // dispose of the temp image
            curTextureImage.Dispose();
        }

        // since a V value has its origin in the lower-left, we have to crop out from the subset from the 
        // upper-left corner (usually). I've purposely left this function unoptimized
        public string CropImage(string imagePath, double umin, double vmin, double umax, double vmax )
        {
            // Reverses the mapping in ProcessUVs: on a 1024x512 image, U from 0.25 to 0.5 and V
            // from 0.5 to 0.75 give x=256, y=ceil(0.25*512)=128 and a 256x128 size.
            ImageFormat imageFormat = GetImageFormat(imagePath);
            // The crop will take place in a temp file
            string tempImage = Path.GetTempPath() + Guid.NewGuid().ToString() + Path.GetExtension(imagePath);

            Image image = Image.FromFile(imagePath);
            // src is used only for its width and height; the drawing below reads from image.
            Bitmap src = image as Bitmap;

            // Calculate the width and height of the destination rectangle the image is to be cropped to
            int destWidth = (int)Math.Ceiling(src.Width * (umax - umin));
            int destHeight = (int)Math.Ceiling(src.Height * (vmax - vmin));

            // Calculate the x and y of the destination rectangle the image is to be cropped to
            int destX = (int)Math.Ceiling(umin * src.Width);
            // V counts up from the bottom, so the top edge of the crop comes from vmax.
            int destY = (int)Math.Ceiling((1.0 - vmax) * src.Height);

            // This check is needed to make sure the cropping dimensions are valid i.e. within the bounds of the original image
            if (destX == src.Width) destX--;
            if (destY == src.Height) destY--;

            // Another check to make sure the cropping dimensions won't end up as zero
            if (destWidth == 0) destWidth = 1;
            if (destHeight == 0) destHeight = 1;

            Rectangle destRect = new Rectangle(destX, destY, destWidth, destHeight);

            // create a blank bitmap with the dimensions of the destination rectangle
            Bitmap dest = new Bitmap(destWidth, destHeight);

            // get a graphics reference for the destination bitmap
            Graphics graphics = Graphics.FromImage(dest);

            // write the part of the source image that is within the destination rectangle space into the destination bitmap
            using(graphics)
            {
                // Copies the source area destRect into the whole destination bitmap at 1:1 pixel
                // scale.
                graphics.DrawImage(image, new Rectangle(0, 0, dest.Width, dest.Height), destRect, GraphicsUnit.Pixel);
            }

            // save the cropped image to the temporary location
            dest.Save(tempImage, imageFormat);

            image.Dispose();
            dest.Dispose();

            // The source file is left as it was; the caller receives, and owns, the path of the
            // new temporary file.
            return tempImage;
        }
    }
}
