/*
 * Converts images to and from packed frame data for a 16-entry palette, with Main choosing the
 * mode from its first argument. Main fills the palette tables, as RGB and as Lab, before
 * dispatching, and every colour lookup in the class reads those tables. Encoders map each pixel to
 * a palette index by Lab distance or by weighted RGB distance. They pack four 2-bit pixels per
 * byte for each cell four pixels wide and eight lines tall, and multicolour rows add 80 colour
 * bytes after the 320 bitmap bytes. The "r" path first dithers each image through shared static
 * error arrays, then limits each cell to black plus three colours. Decoders reverse the packing
 * and write PNG files.
 */
using ColorMine.ColorSpaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace C64VideoConverter
{
    class Program
    {
        /// <summary>
        /// Byte length of one hi-res frame as read back by the decoders: 12 rows of 320 bytes,
        /// which equals GetFrameSize(96, false).
        /// </summary>
        private const int FrameSize = 3840;
        private const float black = 0f;
        private const float dark_gray = 0.25f;
        private const float light_gray = 0.5f;
        private const float white = 0.75f;

        private static object[] allColorsArray = new object[256];
        /// <summary>
        /// Lab form of the palette, filled by Main from c64ColorsRgb. Lab lookups and both decoders
        /// index this array, so Main must fill it before they run.
        /// </summary>
        private static Lab[] c64Colors = new Lab[16];
        private static double[] distanceToOrigin = new double[16];
        /// <summary>
        /// RGB form of the palette. The array position is the palette index written into frames and
        /// colour bytes, so reordering entries changes what every frame means.
        /// </summary>
        static Rgb[] c64ColorsRgb = new Rgb[16];

        /// <summary>
        /// Plain Euclidean distance over the L, A and B components. The nearest-colour searches
        /// compare these values, and those searches pick the lowest index when two distances are
        /// equal.
        /// </summary>
        private static double GetDistance(
            Lab c1,
            Lab c2)
        {
            var d = (c1.L - c2.L) * (c1.L - c2.L) + (c1.A - c2.A) * (c1.A - c2.A) + (c1.B - c2.B) * (c1.B - c2.B);
            d = Math.Sqrt(d);
            return d;
        }
        /// <summary>
        /// Weighted RGB distance: each channel difference is scaled before squaring, by 0.3 for
        /// red, 0.5 for green and 0.2 for blue. For example, (255,0,0) against black gives 0.3*255
        /// = 76.5, while (0,255,0) against black gives 127.5, so green differences count most.
        /// </summary>
        private static double GetDistance(
            Rgb c1,
            Rgb c2)
        {
            var d = ((0.3 * (c1.R - c2.R)) * (0.3 * (c1.R - c2.R))) + ((0.5 * (c1.G - c2.G)) * (0.5 * (c1.G - c2.G))) + ((0.2 * (c1.B - c2.B)) * (0.2 * (c1.B - c2.B)));
            d = Math.Sqrt(d);
            return d;
        }

        /// <summary>
        /// When true, pixel values after adding error are held to 0..255, and the accumulated
        /// errors to -255..255.
        /// </summary>
        private static bool clip = true;

        /// <summary>
        /// Sets up the palette, then runs one mode chosen by args[0]. The letters a, m, d, g, q and
        /// r select fixed modes. Any other first argument is treated as a path, and the number of
        /// arguments then decides between batch encoding, single-image encoding and single-frame
        /// decoding.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("C64 colors deserialized");

            for (int i = 0; i < 16; i++)
                c64ColorsRgb[i] = new Rgb();

            // Entries are set by index because frames store these positions. Index 0 is black, and
            // several encoders skip index 0 when collecting cell colours.
            c64ColorsRgb[0].R = 0;
            c64ColorsRgb[0].G = 0;
            c64ColorsRgb[0].B = 0;
            c64ColorsRgb[1].R = 255;
            c64ColorsRgb[1].G = 255;
            c64ColorsRgb[1].B = 255;
            c64ColorsRgb[2].R = 104;
            c64ColorsRgb[2].G = 55;
            c64ColorsRgb[2].B = 43;
            c64ColorsRgb[3].R = 112;
            c64ColorsRgb[3].G = 164;
            c64ColorsRgb[3].B = 178;
            c64ColorsRgb[4].R = 111;
            c64ColorsRgb[4].G = 61;
            c64ColorsRgb[4].B = 134;
            c64ColorsRgb[5].R = 88;
            c64ColorsRgb[5].G = 141;
            c64ColorsRgb[5].B = 67;
            c64ColorsRgb[6].R = 53;
            c64ColorsRgb[6].G = 40;
            c64ColorsRgb[6].B = 121;
            c64ColorsRgb[7].R = 184;
            c64ColorsRgb[7].G = 199;
            c64ColorsRgb[7].B = 111;
            c64ColorsRgb[8].R = 111;
            c64ColorsRgb[8].G = 79;
            c64ColorsRgb[8].B = 37;
            c64ColorsRgb[9].R = 67;
            c64ColorsRgb[9].G = 57;
            c64ColorsRgb[9].B = 0;
            c64ColorsRgb[10].R = 154;
            c64ColorsRgb[10].G = 103;
            c64ColorsRgb[10].B = 89;
            c64ColorsRgb[11].R = 68;
            c64ColorsRgb[11].G = 68;
            c64ColorsRgb[11].B = 68;
            c64ColorsRgb[12].R = 108;
            c64ColorsRgb[12].G = 108;
            c64ColorsRgb[12].B = 108;
            c64ColorsRgb[13].R = 154;
            c64ColorsRgb[13].G = 210;
            c64ColorsRgb[13].B = 132;
            c64ColorsRgb[14].R = 108;
            c64ColorsRgb[14].G = 94;
            c64ColorsRgb[14].B = 181;
            c64ColorsRgb[15].R = 149;
            c64ColorsRgb[15].G = 149;
            c64ColorsRgb[15].B = 149;


            // Must finish before dispatch: the Lab table is read by GetC64Color,
            // ConvertBitmapActual and both decoders.
            for (int i = 0; i < 16; i++)
            {
                c64Colors[i] = c64ColorsRgb[i].To<Lab>();
            }
            
            // args[0] is read before any length check, so at least one argument is required.
            string fileName = args[0];
            if (args[0] == "a")
            {
                // "a" decodes a file of back-to-back hi-res frames into numbered PNGs.
                fileName = args[1];
                Bins2Images(fileName);
            }
            else if (args[0] == "m")
            {
                fileName = args[1];
                // "m" decodes a file of back-to-back 160x80 multicolour frames.
                Bins2ImagesMulti(fileName);
            }
            else if (args[0] == "d")
            {
                // "d" encodes one image and writes it count times. args[3] must parse as an
                // integer, or Convert.ToInt32 throws.
                fileName = args[1];
                string outputFile = args[2];
                int count = Convert.ToInt32(args[3]);
                ProcessDupImages(fileName, outputFile, count);
            }
            else if (args[0] == "g")
            {
                fileName = args[1];
                // "g" writes the fixed number pattern to the given path.
                GeneratePattern(fileName);
            }
            else if (args[0] == "q")
            {
                fileName = args[1];
                // "q" saves the dithered, cell-limited 160x80 result next to the input, with
                // ".png" appended to the full input name.
                QuantizeToC64Colors(fileName).Save(fileName + ".png");
            }
            else if (args[0] == "r")
            {
                // "r" treats args[1] as a folder of numbered images, dithers each one and appends
                // multicolour frames of the given height.
                fileName = args[1];
                string output = args[2];
                int skip = Convert.ToInt32(args[3]);
                int height = Convert.ToInt32(args[4]);
                
                ProcessImagesRGB(fileName, "Scene", ".png", output, skip, height);
            }
            else if (args.Length > 2)
            {
                // Any other first argument is the source folder. This branch reads args[1] through
                // args[5], so it needs six arguments even though it is entered with three.
                string output = args[1];
                int skip = Convert.ToInt32(args[2]);
                int yStart = Convert.ToInt32(args[3]);
                int height = Convert.ToInt32(args[4]);
                // 1 is multicolour; any other value gives hi-res.
                bool multiColour = Convert.ToInt32(args[5]) == 1;
                ProcessImages(fileName, "Scene", ".png", output, skip, yStart, height, multiColour);
            }
            else if (args.Length > 1)
            {
                string output = args[1];
                ProcessImage(fileName, output, 0, 96, false);
            }
            else
            {
                // With one argument, the first frame of the file is decoded to a PNG.
                Bin2Image(fileName);
            }



        }

        /// <summary>
        /// Zeroes both line buffers for all three channels. The loop length comes from
        /// L_errorLine1, so all six arrays must keep the same length.
        /// </summary>
        static void InitLines()
        {
            for (int i = 0; i < L_errorLine1.Length; i++)
            {
                L_errorLine1[i] = 0;
                L_errorLine2[i] = 0;
                A_errorLine1[i] = 0;
                A_errorLine2[i] = 0;
                B_errorLine1[i] = 0;
                B_errorLine2[i] = 0;
            }
        }

        /// <summary>
        /// Advances the two-line error buffers by one row. Line1 is cleared first, then each pair
        /// swaps references, so the old Line2 becomes Line1 and the cleared array becomes Line2.
        /// </summary>
        static void PrepareNextLines()
        {
            for (int i = 0; i < 160; i++)
            {
                L_errorLine1[i] = 0;
                A_errorLine1[i] = 0;
                B_errorLine1[i] = 0;
            }
            // The swap changes which array each field points to, so no values are copied. A caller
            // that kept a reference to one of the arrays would see it change role.
            var tempLine = L_errorLine2;
            L_errorLine2 = L_errorLine1;
            L_errorLine1 = tempLine;

            tempLine = A_errorLine2;
            A_errorLine2 = A_errorLine1;
            A_errorLine1 = tempLine;

            tempLine = B_errorLine2;
            B_errorLine2 = B_errorLine1;
            B_errorLine1 = tempLine;
        }

        /// <summary>
        /// Paired line buffers of 160 entries per channel, one per pixel of a 160-wide row;
        /// PrepareNextLines moves data between each pair.
        /// </summary>
        static double[] L_errorLine1 = new double[160];
        static double[] L_errorLine2 = new double[160];

        static double[] A_errorLine1 = new double[160];
        static double[] A_errorLine2 = new double[160];
        static double[] B_errorLine1 = new double[160];
        static double[] B_errorLine2 = new double[160];

        /// <summary>
        /// Per-pixel error accumulators for the 160x80 dithering, indexed [y, x]. They are static,
        /// so their contents carry over between calls until ClearErrorImage runs.
        /// </summary>
        static double[,] R_errorLine = new double[80, 160];
        static double[,] G_errorLine = new double[80, 160];
        static double[,] B_errorLine = new double[80, 160];

        /// <summary>
        /// Resets all 80x160 accumulators for the three channels. QuantizeToC64Colors calls this
        /// before each image so error from one image does not leak into the next.
        /// </summary>
        static void ClearErrorImage()
        {
            for (int i = 0; i < 80; i++)
            {
                for (int j = 0; j < 160; j++)
                {
                    R_errorLine[i, j] = 0;
                    G_errorLine[i, j] = 0;
                    B_errorLine[i, j] = 0;
                }
            }
        }

        /// <summary>
        /// Linear search of the Lab palette that returns the closest entry itself. Only a strictly
        /// smaller distance replaces the best, so ties keep the lowest index.
        /// </summary>
        private static Lab GetNearestC64Color(Lab c1)
        {
            double distance = GetDistance(c1, c64Colors[0]);
            byte idx = 0;
            for (int i = 1; i < c64Colors.Length; i++)
            {
                var newDist = GetDistance(c1, c64Colors[i]);
                if (newDist < distance)
                {
                    idx = (byte)i;
                    distance = newDist;
                }
            }

            return c64Colors[idx];
        }

        /// <summary>
        /// Same search as the Lab overload but with the weighted RGB distance, returning the
        /// palette's Rgb entry. The loop bound comes from c64Colors, which has the same 16 entries.
        /// </summary>
        private static Rgb GetNearestC64Color(Rgb c1)
        {
            double distance = GetDistance(c1, c64ColorsRgb[0]);
            byte idx = 0;
            for (int i = 1; i < c64Colors.Length; i++)
            {
                var newDist = GetDistance(c1, c64ColorsRgb[i]);
                if (newDist < distance)
                {
                    idx = (byte)i;
                    distance = newDist;
                }
            }

            return c64ColorsRgb[idx];
        }

        /// <summary>
        /// Weighted RGB search that returns the palette index instead of the colour. A pixel
        /// already holding an exact palette colour maps to its own index, because its distance is
        /// zero.
        /// </summary>
        private static int GetNearestC64Color(Color color)
        {
            Rgb rgb = new Rgb();
            rgb.R = color.R;
            rgb.G = color.G;
            rgb.B = color.B;

            double distance = GetDistance(rgb, c64ColorsRgb[0]);
            byte idx = 0;
            for (int i = 1; i < c64Colors.Length; i++)
            {
                var newDist = GetDistance(rgb, c64ColorsRgb[i]);
                if (newDist < distance)
                {
                    idx = (byte)i;
                    distance = newDist;
                }
            }

            return idx;
        }

        /// <summary>
        /// Restricts the search to the given palette indexes and returns the winning index, with
        /// ties going to the earlier list entry. The list must hold at least one index, since the
        /// first one seeds the search.
        /// </summary>
        private static int GetNearestC64Color(Color color, List<int> availableColors)
        {
            Rgb rgb = new Rgb();
            rgb.R = color.R;
            rgb.G = color.G;
            rgb.B = color.B;

            double distance = GetDistance(rgb, c64ColorsRgb[availableColors[0]]);
            byte idx = (byte)availableColors[0];
            for (int i = 1; i < availableColors.Count; i++)
            {
                var newDist = GetDistance(rgb, c64ColorsRgb[availableColors[i]]);
                if (newDist < distance)
                {
                    idx = (byte)availableColors[i];
                    distance = newDist;
                }
            }

            return idx;
        }

        /// <summary>
        /// Holds an accumulated error to -255..255 while clip is set, and passes it through
        /// unchanged otherwise.
        /// </summary>
        private static double ClipL(double l)
        {
            if (Program.clip)
            {
                if (l > 255)
                    return 255;
                if (l < -255)
                    return -255;
            }

            return l;
        }

        /// <summary>
        /// Same clamp as ClipL; it is applied to the green and blue accumulators.
        /// </summary>
        private static double ClipC(double c)
        {
            if (Program.clip)
            {
                if (c > 255)
                    return 255;
                if (c < -255)
                    return -255;
            }

            return c;
        }

        /// <summary>
        /// Reduces an image to the palette in two passes over its top-left 160x80 pixels. The first
        /// pass applies Floyd–Steinberg error diffusion in RGB and writes the nearest palette
        /// colour. The second pass limits each cell, four pixels wide and eight lines tall, to the
        /// colours chosen by SelectColors. The caller owns the returned bitmap.
        /// </summary>
        private static Bitmap QuantizeToC64Colors(string filePath)
        {
            Console.WriteLine("Processing : " + filePath);

            
            // The source must be at least 160x80, or GetPixel throws once the loops pass its edge.
            var bitmap = new Bitmap(filePath);
            
            
            Bitmap floydBitmap = new Bitmap(160, 80);
            Bitmap quatizedBitMap = new Bitmap(160, 80);



            // Required before the scan because the accumulators are static and would still hold
            // the previous image's error.
            ClearErrorImage();




            for (int y = 0; y < 80; y++)
            {
                double quantisationErrorR = 0;
                double quantisationErrorG = 0;
                double quantisationErrorB = 0;
                for (int x = 0; x < 160; x++)
                {
                    Color color = bitmap.GetPixel(x, y);

                    Rgb actual = new Rgb();
                    actual.R = color.R;
                    actual.G = color.G;
                    actual.B = color.B;



                    // Adds the error that earlier pixels pushed onto this one, then clamps the
                    // result to 0..255 while clip is set.
                    ApplyErrorAndClip(R_errorLine[y, x], G_errorLine[y, x], B_errorLine[y, x], actual);


                    Rgb c64Actual = GetNearestC64Color(actual);

                    // Error is the adjusted value minus the chosen palette value. For example, an
                    // adjusted red of 100 matched to a red of 88 leaves 12 to spread over
                    // neighbours.
                    quantisationErrorR = (actual.R - c64Actual.R);
                    quantisationErrorG = (actual.G - c64Actual.G);
                    quantisationErrorB = (actual.B - c64Actual.B);

                    // The right neighbour gets 7/16 of the error: 12 * 7 / 16 = 5.25 in the
                    // example. The last column has no right neighbour, so that share is dropped.
                    if (x != 160 - 1)
                    {
                        // When clip is on, the accumulated error is held to -255..255.
                        R_errorLine[y, x + 1] = ClipL(R_errorLine[y, x + 1] + quantisationErrorR * 7 / 16);
                        G_errorLine[y, x + 1] = ClipC(G_errorLine[y, x + 1] + quantisationErrorG * 7 / 16);
                        B_errorLine[y, x + 1] = ClipC(B_errorLine[y, x + 1] + quantisationErrorB * 7 / 16);
                    }

                    // On the next row, the pixel below gets 5/16, below-left 3/16 and below-right
                    // 1/16: 3.75, 2.25 and 0.75 for an error of 12. The last row spreads nothing
                    // downward.
                    if (y != 80 - 1)
                    {
                        R_errorLine[y + 1, x] = ClipL(R_errorLine[y + 1, x] + quantisationErrorR * 5 / 16);
                        G_errorLine[y + 1, x] = ClipC(G_errorLine[y + 1, x] + quantisationErrorG * 5 / 16);
                        B_errorLine[y + 1, x] = ClipC(B_errorLine[y + 1, x] + quantisationErrorB * 5 / 16);

                        if (x != 0)
                        {
                            R_errorLine[y + 1, x - 1] = ClipL(R_errorLine[y + 1, x - 1] + quantisationErrorR * 3 / 16);
                            G_errorLine[y + 1, x - 1] = ClipC(G_errorLine[y + 1, x - 1] + quantisationErrorG * 3 / 16);
                            B_errorLine[y + 1, x - 1] = ClipC(B_errorLine[y + 1, x - 1] + quantisationErrorB * 3 / 16);
                        }
                        if (x != 160 - 1)
                        {
                            R_errorLine[y + 1, x + 1] = ClipL(R_errorLine[y + 1, x + 1] + quantisationErrorR * 1 / 16);
                            G_errorLine[y + 1, x + 1] = ClipC(G_errorLine[y + 1, x + 1] + quantisationErrorG * 1 / 16);
                            B_errorLine[y + 1, x + 1] = ClipC(B_errorLine[y + 1, x + 1] + quantisationErrorB * 1 / 16);
                        }
                    }

                    // Palette values are whole numbers, so Convert.ToInt32 gives exact channel
                    // values, and the second pass can match them back to their indexes.
                    floydBitmap.SetPixel(x, y, Color.FromArgb(Convert.ToInt32(c64Actual.R), Convert.ToInt32(c64Actual.G), Convert.ToInt32(c64Actual.B)));
                }
            }

            
            // Per cell, the list holds 0 followed by up to three of the most frequent non-black
            // indexes.
            var availableColors = SelectColors(floydBitmap);
            for (int y = 0; y < 80; y++)
            {
                // Rows of eight lines and columns of four pixels select the cell's list: pixel
                // (10, 17) reads availableColors[2][2].
                int fY = y / 8;
                for (int x = 0; x < 160; x++)
                {
                    int fX = x / 4;

                    Color color = floydBitmap.GetPixel(x, y);
                    int nearest = GetNearestC64Color(color);

                    var colorList = availableColors[fY][fX];
                    // A pixel whose colour is outside its cell's list is replaced by the nearest
                    // colour among the allowed ones.
                    if (!colorList.Exists(c => c == nearest))
                        nearest = GetNearestC64Color(color, colorList);

                    Rgb c64 = c64ColorsRgb[nearest];

                    quatizedBitMap.SetPixel(x, y, Color.FromArgb(Convert.ToInt32(c64.R), Convert.ToInt32(c64.G), Convert.ToInt32(c64.B)));
                }
            }

            // Both working bitmaps are released here, and only the cell-limited result leaves the
            // method.
            bitmap.Dispose();
            floydBitmap.Dispose();
            return quatizedBitMap;

        }
        /// <summary>
        /// Exact RGB match against the palette, returning the index. A colour that matches no entry
        /// also returns 0, the same as black.
        /// </summary>
        private static byte GetC64ColorRGB(int red, int green, int blue)
        {
            for (int i = 0; i < c64ColorsRgb.Length; i++)
            {
                if (c64ColorsRgb[i].R == red && c64ColorsRgb[i].G == green && c64ColorsRgb[i].B == blue)
                {
                    return (byte)i;
                }
            }
            return 0;
        }


        /// <summary>
        /// Collects up to three distinct non-black palette indexes from one 4x8 cell, in first-seen
        /// order, scanning line by line. Unmatched colours read as 0 and are skipped like black.
        /// </summary>
        private static List<byte> GetColorsRGB(Bitmap bitmap, int startX, int startY)
        {
            List<byte> colors = new List<byte>();
            for (int y = startY; y < startY + 8; y++)
            {
                for (int x = startX; x < startX + 4; x++)
                {
                    // The count is checked before each read, so scanning stops once three colours
                    // are held.
                    if (colors.Count == 3)
                        return colors;


                    var color = bitmap.GetPixel(x, y);

                    var c64 = GetC64ColorRGB(color.R, color.G, color.B);

                    if (c64 != 0)
                    { // I don't want to add black
                        bool found = false;
                        for (int i = 0; i < colors.Count; i++)
                        {
                            if (colors[i] == c64)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                            colors.Add(c64);
                    }

                }
            }
            return colors;
        }

        /// <summary>
        /// Packs a palette-only 160-pixel-wide bitmap into a multicolour frame of height / 8 rows
        /// of 400 bytes. Each row holds 320 bitmap bytes, 40 bytes of paired colours and 40 bytes
        /// of a third colour. The cell lists are gathered first because both the pixel bits and the
        /// colour bytes depend on them.
        /// </summary>
        private static byte[] ConvertBitmapRGB(Bitmap bitmap, int height)
        {
            List<List<byte>> colors = new List<List<byte>>();
            for (int y = 0; y < height / 8; y++)
            {
                for (int x = 0; x < 40; x++)
                {
                    var clr = GetColorsRGB(bitmap, x * 4, y * 8);
                    colors.Add(clr);
                }
            }

            // For height 80 this is 10 rows * 400 = 4000 bytes, zero-filled, so pixels that are
            // never matched stay 00.
            var frame = new byte[Program.GetFrameSize(height, true)];

            // Pixel x % 4 selects a two-bit field, leftmost pixel in the top bits: position 1 uses
            // mask 48 and shift 4.
            int[] mask = new int[] { 192, 48, 12, 3 };
            int[] shift = new int[] { 6, 4, 2, 0 };
            for (int y = 0; y < height; y++)
            {
                int rowNumber = (y / 8);
                for (int x = 0; x < 160; x++)
                {
                    int columnNumber = x / 4;
                    int colorIdx = 0;
                    Color color = bitmap.GetPixel(x, y);
                    int charNumber = rowNumber * 40 + columnNumber;
                    var colorCell = colors[charNumber];
                    // The stored value is the position in the cell list plus one, so 1, 2 and 3
                    // name the cell colours and 0 covers black and any colour not in the list.
                    for (int i = 0; i < colorCell.Count; i++)
                    {
                        if (Program.GetC64Color(color.R, color.G, color.B) == colorCell[i])
                        {// I don't want to set the color and overwrite what was already set in the column so a +1 indicates a new color
                            colorIdx = i + 1;
                            break;
                        }
                    }

                    int frameidx = (rowNumber * Program.GetRowSize(true)) + (y % 8) + (columnNumber * 8);
                    int m = mask[x % 4];
                    int s = shift[x % 4];

                    // OR-ing keeps the other three pixels already packed into the byte. Value 2 at
                    // position 1 gives (2 << 4) & 48 = 32.
                    frame[frameidx] = Convert.ToByte(frame[frameidx] | Convert.ToByte(colorIdx << s & m));
                }
            }

            // After the bitmap bytes of each row come the per-cell colour bytes that give values 1
            // to 3 their meaning.
            for (int y = 0; y < height / 8; y++)
            {
                for (int x = 0; x < 40; x++)
                {
                    int colorCellNumber = y * 40 + x;
                    var colorCell = colors[colorCellNumber];

                    // First colour in the high nibble, second in the low nibble. For row 1, cell 3
                    // with colours [5, 2, 9], byte 400 + 320 + 3 = 723 becomes 0x52.
                    int frameidxBC = (y * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + x;
                    byte color1 = 0;
                    if (colorCell.Count > 0)
                        color1 = (byte)(colorCell[0] << 4);
                    if (colorCell.Count > 1)
                        color1 |= colorCell[1];

                    frame[frameidxBC] = color1;

                    // The third colour goes 40 bytes further on, at 763 in the same example, and
                    // is 0 when the cell has fewer than three.
                    int frameidxD800 = (y * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + 40 + x;
                    if (colorCell.Count > 2)
                    {
                        frame[frameidxD800] = colorCell[2];
                    }
                    else
                    {
                        frame[frameidxD800] = 0x00;
                    }
                }
            }
            return frame;
        }

        private static byte[] ConvertBitmapRGBDouble(Bitmap bitmap, int height)
        {
            List<List<byte>> colors = new List<List<byte>>();
            for (int y = 0; y < height / 8; y++)
            {
                for (int x = 0; x < 40; x++)
                {
                    var clr = GetColorsRGB(bitmap, x * 4, y * 8);
                    colors.Add(clr);
                }
            }

            var frame = new byte[Program.GetFrameSize(height, true)];

            int[] mask = new int[] { 192, 48, 12, 3 };
            int[] shift = new int[] { 6, 4, 2, 0 };
            for (int y = 0; y < height; y++)
            {
                int rowNumber = (y / 8);
                for (int x = 0; x < 160; x++)
                {
                    int columnNumber = x / 4;
                    int colorIdx = 0;
                    Color color = bitmap.GetPixel(x, y);
                    int charNumber = rowNumber * 40 + columnNumber;
                    var colorCell = colors[charNumber];
                    for (int i = 0; i < colorCell.Count; i++)
                    {
                        if (Program.GetC64Color(color.R, color.G, color.B) == colorCell[i])
                        {// I don't want to set the color and overwrite what was already set in the column so a +1 indicates a new color
                            colorIdx = i + 1;
                            break;
                        }
                    }

                    int frameidx = y % 8 < 4 ? (rowNumber * Program.GetRowSize(true)) + (y % 4) + (columnNumber * 4) : (rowNumber * Program.GetRowSize(true)) + 160 + (y % 4) + (columnNumber * 4);
                    int m = mask[x % 4];
                    int s = shift[x % 4];

                    frame[frameidx] = Convert.ToByte(frame[frameidx] | Convert.ToByte(colorIdx << s & m));

                }
            }

            // The colour bytes use the same offsets as in ConvertBitmapRGB: 320 + x for the nibble
            // pair and 360 + x for the third colour.
            for (int y = 0; y < height / 8; y++)
            {
                for (int x = 0; x < 40; x++)
                {
                    int colorCellNumber = y * 40 + x;
                    var colorCell = colors[colorCellNumber];

                    int frameidxBC = (y * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + x;
                    byte color1 = 0;
                    if (colorCell.Count > 0)
                        color1 = (byte)(colorCell[0] << 4);
                    if (colorCell.Count > 1)
                        color1 |= colorCell[1];

                    frame[frameidxBC] = color1;

                    int frameidxD800 = (y * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + 40 + x;
                    if (colorCell.Count > 2)
                    {
                        frame[frameidxD800] = colorCell[2];
                    }
                    else
                    {
                        frame[frameidxD800] = 0x00;
                    }
                }
            }
            return frame;
        }

        /// <summary>
        /// Dithers numbered images from a folder and appends one split-layout multicolour frame per
        /// image to a single output file. Images are read starting at Scene00001.png and stepping
        /// by skip.
        /// </summary>
        static void ProcessImagesRGB(string filePath, string filePrefix, string fileSuffix, string outputFile, int skip, int height)
        {
            FileStream outFile = File.Create(outputFile);
            int i = 1;
            while (true)
            {
                // The number is zero-padded to five digits, so i = 1 gives Scene00001.png.
                string fileName = (String.Format("{0}{1}{2}", filePrefix, i.ToString().PadLeft(5, '0'), fileSuffix));
                string imagePath = Path.Combine(filePath, fileName);
                Console.WriteLine("Processing : " + imagePath);
                try
                {
                    var bitmapFloid = QuantizeToC64Colors(imagePath);

                    
                    // The dithered bitmap is 160x80, so height can be at most 80. Larger values
                    // make GetPixel throw, which ends the loop.
                    var data = ConvertBitmapRGBDouble(bitmapFloid, height);
                    bitmapFloid.Dispose();
                    
                    outFile.Write(data, 0, data.Length);

                }
                catch (Exception)
                {
                    // Any exception ends the run, whether from a missing file or a failed
                    // conversion or write. Frames appended before it stay in the file.
                    break;
                }

                // skip must be positive for the index to move on to a new file.
                i += skip;
            }

            outFile.Close();
        }



        /// <summary>
        /// Counts, for each of the 10x40 cells of a 160x80 image, how many pixels map to each
        /// palette index. It then returns, per cell, black followed by up to three of the most
        /// frequent other indexes. The result is indexed [cell row][cell column].
        /// </summary>
        private static List<List<List<int>>> SelectColors(Bitmap image)
        {
            int[,] colorCounts = new int[10, 40];

            var calcBetween = new List<List<Dictionary<int, int>>>();
            var availableColors = new List<List<List<int>>>();
            var colorPerRow = new List<Dictionary<int, int>>();
            var colorPerY = new List<Dictionary<int, int>>();

            for (int y = 0; y < 10; y++)
            {
                colorPerRow.Add(new Dictionary<int, int>());
                calcBetween.Add(new List<Dictionary<int, int>>());
                availableColors.Add(new List<List<int>>());
            }

            for (int x = 0; x < 40; x++)
            {
                colorPerY.Add(new Dictionary<int, int>());
            }

            for (int y = 0; y < 10; y++)
            {
                var rowCalc = calcBetween[y];
                var currentColorRow = colorPerRow[y];
                for (int x = 0; x < 40; x++)
                {
                    var columnCalc = colorPerY[x];
                    var currentColor = new Dictionary<int, int>();
                    for (int i = 0; i < 8; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            // Cell (x, y) covers columns x*4 to x*4+3 and lines y*8 to y*8+7, so
                            // the image must be at least 160x80.
                            var clr = image.GetPixel(x * 4 + j, y * 8 + i); // this is the actual pixel in the image
                            var nearestIdx = GetNearestC64Color(clr);
                            if (!currentColor.ContainsKey(nearestIdx))
                            {
                                currentColor.Add(nearestIdx, 1);
                            }
                            else
                            {
                                currentColor[nearestIdx] = currentColor[nearestIdx] + 1;
                            }

                            if (!currentColorRow.ContainsKey(nearestIdx))
                            {
                                currentColorRow.Add(nearestIdx, 1);
                            }
                            else
                            {
                                currentColorRow[nearestIdx] = currentColorRow[nearestIdx] + 1;
                            }

                            if (!columnCalc.ContainsKey(nearestIdx))
                            {
                                columnCalc.Add(nearestIdx, 1);
                            }
                            else
                            {
                                columnCalc[nearestIdx] = columnCalc[nearestIdx] + 1;
                            }

                        }
                    }

                    colorCounts[y, x] = currentColor.Count;
                    rowCalc.Add(currentColor);
                }

            }

            // Builds the allowed list from each cell's own counts.
            for (int y = 0; y < 10; y++)
            {
                var lst = availableColors[y];
                for (int x = 0; x < 40; x++)
                {
                    var dict = calcBetween[y][x];
                    var available = new List<int>();
                    lst.Add(available);

                    // Black is always allowed and always first, whether or not the cell contains
                    // it.
                    available.Add(0);
                    // Highest count first. Counts {0:10, 5:12, 2:6, 9:3, 11:1} order as 5, 0, 2,
                    // 9, 11, and the list becomes [0, 5, 2, 9].
                    var ordered = dict.OrderByDescending(kv => kv.Value);
                    int counter = 0;
                    foreach (var kvp in ordered)
                    {
                        if (kvp.Key != 0)
                        {
                            available.Add(kvp.Key);
                            counter++;
                        }
                        // Only non-black entries advance the counter, so black's place in the
                        // order never costs a slot.
                        if (counter == 3)
                            break;
                    }
                }
            }

            Console.WriteLine("End");
            return availableColors;
        }



        /// <summary>
        /// Apply error and ensure not out of bounds
        /// </summary>
        static void ApplyErrorAndClip(double R_forwardError, double G_forwardError, double B_forwardError, Rgb actual)
        {

            // Changes the passed Rgb in place, so the caller's colour holds the adjusted value
            // afterwards. This clamp is 0..255, unlike the -255..255 clamp on stored error.
            actual.R = actual.R + R_forwardError;
            if (Program.clip)
            {
                if (actual.R > 255)
                    actual.R = 255;
                if (actual.R < 0)
                    actual.R = 0;
            }
            actual.G = actual.G + G_forwardError;
            if (Program.clip)
            {
                if (actual.G > 255)
                    actual.G = 255;
                if (actual.G < 0)
                    actual.G = 0;
            }
            actual.B = actual.B + B_forwardError;
            if (Program.clip)
            {
                if (actual.B > 255)
                    actual.B = 255;
                if (actual.B < 0)
                    actual.B = 0;
            }
        }


        /// <summary>
        /// Writes 240 consecutive Fibonacci numbers as 8-byte big-endian values, 1920 bytes in
        /// total.
        /// </summary>
        static void GeneratePattern(string filePath)
        {
            FileStream outFile = File.Create(filePath);
            // With fn1 = 1 and fn2 = 0, the values written start 1, 1, 2, 3, 5.
            ulong fn = 0, fn2 = 0, fn1 = 1;

            for (int i = 0; i < 240; i++)
            {
                fn = fn1 + fn2;
                fn2 = fn1;
                fn1 = fn;
                // Most significant byte first, so the first value is written as seven zero bytes
                // followed by 01.
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 7)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 6)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 5)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 4)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 3)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 2)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 1)) & 0xff)));
                outFile.WriteByte(Convert.ToByte(((fn >> (8 * 0)) & 0xff)));
            }
            outFile.Close();
        }

        /// <summary>
        /// Splits a file into fixed-size hi-res frames and decodes each one to
        /// out/scene&lt;offset&gt;.png.
        /// </summary>
        private static void Bins2Images(string filePath)
        {
            var fileBytes = File.ReadAllBytes(filePath);
            var colors = new byte[4];
            var frame = new byte[FrameSize];
            // Frames are a fixed 3840 bytes each (96 hi-res lines). The output name uses the byte
            // offset of the frame, not its frame number, and the out folder is made when missing.
            Directory.CreateDirectory("out");
            for (var i = 0; i < fileBytes.Length; i += FrameSize)
            {
                // The four colour indexes are the frame's own first four bytes, which are also
                // copied as its first bitmap bytes. The encoders write colours in place of those
                // bytes. The file length must be a multiple of FrameSize, because Array.Copy
                // throws when fewer bytes remain.
                Array.Copy(fileBytes, i, colors, 0, 4);
                Array.Copy(fileBytes, i, frame, 0, FrameSize);
                var bitmap = Bin2ImageFB(frame, colors);
                bitmap.Save(Path.Combine("out", "scene" + i + ".png"));

            }
        }

        /// <summary>
        /// Decodes only the first FrameSize bytes of the file, taking its first four bytes as
        /// colour indexes, and saves the image next to it with ".png" appended.
        /// </summary>
        private static void Bin2Image(string filePath)
        {
            var colors = new byte[4];
            var frame = new byte[FrameSize];
            var buf = File.ReadAllBytes(filePath);
            Array.Copy(buf, 0, colors, 0, 4);
            Array.Copy(buf, 0, frame, 0, FrameSize);
            var bitmap = Bin2ImageFB(frame, colors);
            bitmap.Save(filePath + ".png");

        }


        /// <summary>
        /// Decodes a 160x96 hi-res frame, eight bytes per cell with one per line. Each 2-bit value
        /// picks one of four palette indexes. Colours go through the Lab table and back to RGB.
        /// </summary>
        private static Bitmap Bin2ImageFB(byte[] img, byte[] colors)
        {
            var theBitmap = new Bitmap(160, 96);

            int[] mask = new int[] { 192, 48, 12, 3 };
            int[] shift = new int[] { 6, 4, 2, 0 };
            for (int y = 0; y < theBitmap.Height; y++)
            {
                int rowNumber = (y / 8);
                for (int x = 0; x < theBitmap.Width; x++)
                {
                    int columnNumber = x / 4;
                    // Each 2-bit pixel value selects one of the four entries in colors, which are
                    // indexes into the palette.
                    int frameidx = (rowNumber * Program.GetRowSize(false)) + (y % 8) + (columnNumber * 8);
                    int m = mask[x % 4];
                    int s = shift[x % 4];
                    // Byte 0xE4 is 11 10 01 00, so its four pixels get colours[3], colours[2],
                    // colours[1] and colours[0], from left to right.
                    int maskedByte = (img[frameidx] & m) >> s;
                    // Each colour byte is used as a palette index, so values must be below 16.
                    var clr = c64Colors[colors[maskedByte]];
                    var newClr = clr.To<Rgb>();
                    theBitmap.SetPixel(x, y, Color.FromArgb(Convert.ToInt32(newClr.R), Convert.ToInt32(newClr.G), Convert.ToInt32(newClr.B)));

                }
            }
            return theBitmap;
        }

        /// <summary>
        /// Decodes a file of back-to-back multicolour frames of 80 lines into
        /// out/scene&lt;offset&gt;.png, one PNG per frame.
        /// </summary>
        private static void Bins2ImagesMulti(string filePath)
        {
            var fileBytes = File.ReadAllBytes(filePath);
            // 10 rows * 400 bytes = 4000 bytes per frame. The file length must be a multiple of
            // this, or the last Array.Copy throws.
            int multiColorCount = Program.GetFrameSize(80, true);
            var frame = new byte[multiColorCount];
            Directory.CreateDirectory("out");
            for (var i = 0; i < fileBytes.Length; i += multiColorCount)
            {
                Array.Copy(fileBytes, i, frame, 0, multiColorCount);
                var bitmap = Bin2ImageFBMulti(frame);
                bitmap.Save(Path.Combine("out", "scene" + i + ".png"));

            }
        }

        /// <summary>
        /// Decodes one 160x80 multicolour frame laid out with eight bitmap bytes per cell, reading
        /// each cell's colour bytes at offsets 320 and 360 within its row.
        /// </summary>
        private static Bitmap Bin2ImageFBMulti(byte[] img)
        {
            var theBitmap = new Bitmap(160, 80);

            int[] mask = new int[] { 192, 48, 12, 3 };
            int[] shift = new int[] { 6, 4, 2, 0 };
            for (int y = 0; y < theBitmap.Height; y++)
            {
                int rowNumber = (y / 8);
                for (int x = 0; x < theBitmap.Width; x++)
                {
                    int columnNumber = x / 4;
                    int frameidx = (rowNumber * Program.GetRowSize(true)) + (y % 8) + (columnNumber * 8);
                    int m = mask[x % 4];
                    int s = shift[x % 4];
                    int maskedByte = (img[frameidx] & m) >> s;

                    // For cell column 3 of row 1, the nibble pair is at 400 + 320 + 3 = 723 and
                    // the third colour is at 763.
                    int frameidxBC = (rowNumber * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + columnNumber;
                    int frameidxD800 = (rowNumber * Program.GetRowSize(true)) + Program.GetBitmapRowSize() + 40 + columnNumber;

                    int frameBC = img[frameidxBC];
                    int frameD800 = img[frameidxD800];
                    int clrIdx = 0;
                    //11 - multicolour
                    //10 BC
                    //01 frame BC
                    //00 0

                    if (maskedByte == 2)
                    {
                        // The encoders store the first cell colour in the high nibble and give it
                        // pixel value 1, so 0x5A makes value 1 draw colour 5 and value 2 draw
                        // colour 10.
                        clrIdx = frameBC & 0xf;
                    }
                    else if (maskedByte == 1)
                    {
                        clrIdx = (frameBC & 0xf0) >> 4;
                    }
                    else if (maskedByte == 3)
                    {
                        clrIdx = frameD800;
                    }
                    // Value 00 leaves the index at 0. The byte at D800 must be below 16, or the
                    // palette lookup throws.
                    var clr = c64Colors[clrIdx];
                    var newClr = clr.To<Rgb>();
                    theBitmap.SetPixel(x, y, Color.FromArgb(Convert.ToInt32(newClr.R), Convert.ToInt32(newClr.G), Convert.ToInt32(newClr.B)));

                }
            }
            return theBitmap;
        }


        private static void ProcessDupImages(string inputFile, string outputFile, int count)
        {
            Console.WriteLine("Processing : " + inputFile);
            FileStream outFile = File.Create(outputFile);

            var bitmap = new Bitmap(inputFile);

            // The same hi-res frame as ProcessImage writes: the four colour indexes in its first
            // 4 bytes, then the frame from its 5th byte, repeated count times.
            var colorsAndData = ConvertBitmapActual(bitmap, 0, 96, false);
            byte[] frame = colorsAndData.Item1;
            byte[] colors = colorsAndData.Item2;
            for (int i = 0; i < count; i++)
            {
                outFile.Write(colors, 0, colors.Length);
                outFile.Write(frame, colors.Length, frame.Length - colors.Length);
            }
            outFile.Close();
        }

        /// <summary>
        /// Encodes numbered images from a folder, starting at Scene00000.png and stepping by skip,
        /// appending one frame per image. The loop stops at the first image that fails to load or
        /// convert.
        /// </summary>
        static void ProcessImages(string filePath, string filePrefix, string fileSuffix, string outputFile, int skip, int yStart, int height, bool mc)
        {
            FileStream outFile = File.Create(outputFile);
            int i = 0;
            while (true)
            {
                string fileName = (String.Format("{0}{1}{2}", filePrefix, i.ToString().PadLeft(5, '0'), fileSuffix));
                string imagePath = Path.Combine(filePath, fileName);
                Console.WriteLine("Processing : " + imagePath);
                try
                {
                    var bitmap = new Bitmap(imagePath);

                    // The bitmap is released as soon as the frame is built, before anything is
                    // written.
                    var colorsAndData = ConvertBitmapActual(bitmap, yStart, height, mc);
                    bitmap.Dispose();
                    if (!mc)
                    {
                        byte[] frame = colorsAndData.Item1;
                        byte[] colors = colorsAndData.Item2;

                        outFile.Write(colors, 0, colors.Length); // First frame has the colors not sure if I really need them
                        outFile.Write(colors, 0, colors.Length);
                        outFile.Write(colors, 0, colors.Length);
                        outFile.Write(colors, 0, colors.Length);
                        // Four copies of the colour indexes fill 16 bytes, so the frame resumes at
                        // its 17th byte and each record stays exactly as long as the frame.
                        outFile.Write(frame, 16, frame.Length - 16);
                    }
                    else
                    {
                        byte[] frame = colorsAndData.Item1;
                        // Multicolour frames carry their colours in each row's colour bytes, so
                        // the whole frame is written unchanged.
                        outFile.Write(frame, 0, frame.Length);
                    }
                }
                catch (Exception)
                {
                    // Any exception ends the batch, and frames written before it remain in the
                    // output.
                    break;
                }

                i += skip;
            }

            outFile.Close();
        }


        /// <summary>
        /// Encodes one image into the output file as one frame. In hi-res mode the four colour
        /// indexes replace the frame's first four bytes.
        /// </summary>
        static void ProcessImage(string filePath, string outputFile, int yStart, int height, bool mc)
        {
            Console.WriteLine("Processing : " + filePath);
            FileStream outFile = File.Create(outputFile);

            var bitmap = new Bitmap(filePath);

            var colorsAndData = ConvertBitmapActual(bitmap, yStart, height, mc);
            if (!mc)
            {
                byte[] frame = colorsAndData.Item1;
                byte[] colors = colorsAndData.Item2;

                outFile.Write(colors, 0, colors.Length); // First frame has the colors not sure if I really need them
                // 4 colour bytes plus frame bytes 4 onward give 3840 bytes for 96 lines, the
                // layout Bin2Image reads back.
                outFile.Write(frame, 4, frame.Length - 4);
                outFile.Close();
            }
            else
            {
                byte[] frame = colorsAndData.Item1;
                outFile.Write(frame, 0, frame.Length);
            }


        }

        /// <summary>
        /// Rows are height / 8, truncated: 96 hi-res lines give 12 * 320 = 3840, and 80 multicolour
        /// lines give 10 * 400 = 4000. The frame loops write every line, so height is expected to
        /// be a multiple of 8.
        /// </summary>
        private static int GetFrameSize(int height, bool mc)
        {
            int rows = height / 8;
            int frameSize = rows * GetRowSize(mc);
            return frameSize;
        }



        /// <summary>
        /// 320 bitmap bytes (40 cells of 8 bytes), plus 80 colour bytes per row in multicolour
        /// mode.
        /// </summary>
        private static int GetRowSize(bool mc)
        {
            if (mc)
            {
                return 320 + 80;
            }
            else
            {
                return 320;
            }
        }

        /// <summary>
        /// Offset of the colour bytes within a multicolour row, just past its bitmap bytes.
        /// </summary>
        private static int GetBitmapRowSize()
        {
            return 320;
        }


        private static Tuple<byte[], byte[]> ConvertBitmapActual(Bitmap bitmap, int yStart, int height, bool mc)
        {
            if (mc)
            {
                List<List<byte>> colors = new List<List<byte>>();
                for (int y = 0; y < height / 8; y++)
                {
                    for (int x = 0; x < 40; x++)
                    {
                        // Cell x starts at source column x * 8, because each cell's four pixels
                        // are sampled from eight source columns.
                        var clr = Program.GetColors(bitmap, x * 4 * 2, yStart + (y * 8));
                        colors.Add(clr);
                    }
                }

                var frame = new byte[Program.GetFrameSize(height, mc)];

                int[] mask = new int[] { 192, 48, 12, 3 };
                int[] shift = new int[] { 6, 4, 2, 0 };
                for (int y = 0; y < height; y++)
                {
                    int rowNumber = (y / 8);
                    for (int x = 0; x < 160; x++)
                    {
                        int columnNumber = x / 4;
                        int colorIdx = 0;
                        // Source column x * 2 keeps the pixel in step with the columns GetColors
                        // sampled, so the source must be at least 320 wide.
                        Color color = bitmap.GetPixel(x * 2, yStart + y);
                        int charNumber = rowNumber * 40 + columnNumber;
                        var colorCell = colors[charNumber];
                        for (int i = 0; i < colorCell.Count; i++)
                        {
                            if (Program.GetC64Color(color.R, color.G, color.B) == colorCell[i])
                            {// I don't want to set the color and overwrite what was already set in the column so a +1 indicates a new color
                                colorIdx = i + 1;
                                break;
                            }
                        }

                        int frameidx = (rowNumber * Program.GetRowSize(mc)) + (y % 8) + (columnNumber * 8);
                        int m = mask[x % 4];
                        int s = shift[x % 4];

                        frame[frameidx] = Convert.ToByte(frame[frameidx] | Convert.ToByte(colorIdx << s & m));
                    }
                }

                for (int y = 0; y < height / 8; y++)
                {
                    for (int x = 0; x < 40; x++)
                    {
                        int colorCellNumber = y * 40 + x;
                        var colorCell = colors[colorCellNumber];

                        int frameidxBC = (y * Program.GetRowSize(mc)) + Program.GetBitmapRowSize() + x;
                        byte color1 = 0;
                        if (colorCell.Count > 0)
                            color1 = (byte)(colorCell[0] << 4);
                        if (colorCell.Count > 1)
                            color1 |= colorCell[1];

                        frame[frameidxBC] = color1;

                        int frameidxD800 = (y * Program.GetRowSize(mc)) + Program.GetBitmapRowSize() + 40 + x;
                        if (colorCell.Count > 2)
                        {
                            frame[frameidxD800] = colorCell[2];
                        }
                        else
                        {
                            frame[frameidxD800] = 0x00;
                        }
                    }
                }
                // No separate colour array is returned, because the colours already sit in each
                // row's colour bytes.
                return new Tuple<byte[], byte[]>(frame, null);
            }
            else
            {
                List<Rgb> rgbArray = new List<Rgb>();
                int[] count = new int[4];
                byte[] colors = new byte[4]; // Return this to build the BIN file - this contains the first four colours to use

                // This branch picks up to four distinct RGB values from a 160x96 image, then maps
                // each one to its nearest palette entry. The 2-bit pixel value is the position of
                // its RGB value in that list; a colour past the first four gets 0.
                GetColors(bitmap, rgbArray, count); // This gets the colour values from the Bitmap

                // Each collected RGB value is mapped to its nearest palette entry by Lab distance.
                for (int x = 0; x < rgbArray.Count; x++)
                {
                    var lab = rgbArray[x].To<Lab>();

                    double dist = Program.GetDistance(lab, c64Colors[0]);
                    byte idx = 0;
                    for (int i = 1; i < c64Colors.Length; i++)
                    {
                        var newDist = Program.GetDistance(lab, c64Colors[i]);
                        if (newDist < dist)
                        {
                            idx = (byte)i;
                            dist = newDist;
                        }
                    }

                    // Slots beyond the number of collected colours stay 0.
                    colors[x] = idx;
                }
                var frame = new byte[Program.GetFrameSize(height, mc)];

                int[] mask = new int[] { 192, 48, 12, 3 };
                int[] shift = new int[] { 6, 4, 2, 0 };
                for (int y = 0; y < height; y++)
                {
                    int rowNumber = (y / 8);
                    for (int x = 0; x < 160; x++)
                    {
                        int columnNumber = x / 4;
                        int idx = 0;
                        Color color = bitmap.GetPixel(x, y);
                        // Collected values are distinct, so at most one matches. A pixel colour
                        // not among the first four keeps value 0.
                        for (int i = 0; i < rgbArray.Count; i++)
                        {
                            if (rgbArray[i].R == color.R && rgbArray[i].G == color.G && rgbArray[i].B == color.B)
                            {
                                idx = i;
                            }
                        }

                        int frameidx = (rowNumber * Program.GetRowSize(mc)) + (y % 8) + (columnNumber * 8);
                        int m = mask[x % 4];
                        int s = shift[x % 4];

                        frame[frameidx] = Convert.ToByte(frame[frameidx] | Convert.ToByte(idx << s & m));
                    }
                }


                return new Tuple<byte[], byte[]>(frame, colors);
            }
        }

        /// <summary>
        /// Maps an RGB value to the index of the nearest palette entry by Lab distance, with ties
        /// going to the lower index.
        /// </summary>
        private static byte GetC64Color(int red, int green, int blue)
        {
            Rgb rgb = new Rgb();
            rgb.R = red;
            rgb.G = green;
            rgb.B = blue;

            var lab = rgb.To<Lab>();
            double dist = Program.GetDistance(lab, c64Colors[0]);
            byte idx = 0;
            for (int i = 1; i < c64Colors.Length; i++)
            {
                var newDist = Program.GetDistance(lab, c64Colors[i]);
                if (newDist < dist)
                {
                    idx = (byte)i;
                    dist = newDist;
                }
            }

            return idx;
        }

        /// <summary>
        /// Collects up to three distinct non-black palette indexes for one cell of a double-width
        /// source, in first-seen order. Lab distance maps every sample to some index, so only black
        /// is skipped.
        /// </summary>
        private static List<byte> GetColors(Bitmap bitmap, int startX, int startY)
        {
            List<byte> colors = new List<byte>();
            for (int y = startY; y < startY + 8; y++)
            {
                // Steps by two over eight source columns, giving four samples per line for 32
                // samples per cell.
                for (int x = startX; x < startX + 8; x = x + 2)
                {
                    if (colors.Count == 3)
                        return colors;


                    var color = bitmap.GetPixel(x, y);

                    var c64 = Program.GetC64Color(color.R, color.G, color.B);

                    if (c64 != 0)
                    { // I don't want to add black
                        bool found = false;
                        for (int i = 0; i < colors.Count; i++)
                        {
                            if (colors[i] == c64)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                            colors.Add(c64);
                    }

                }
            }
            return colors;
        }
        /// <summary>
        /// Scans a fixed 160x96 area and keeps the first count.Length distinct RGB values in the
        /// order they are first met. Later distinct values are ignored once the list is full.
        /// </summary>
        private static void GetColors(Bitmap bitmap, List<Rgb> rgbArray, int[] count)
        {
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 160; x++)
                {

                    var clr = bitmap.GetPixel(x, y);

                    int rgbIndex = -1;
                    for (int i = 0; i < rgbArray.Count; i++)
                    {
                        if (rgbArray[i].R == clr.R && rgbArray[i].G == clr.G && rgbArray[i].B == clr.B)
                        { // Increase the count for that colour pair
                            rgbIndex = i;
                        }
                    }

                    // A repeat sighting increments the count, but the first sighting adds no
                    // count, so count[i] is one less than the number of occurrences.
                    if (rgbIndex >= 0)
                    {
                        count[rgbIndex]++;
                    }
                    else if (rgbArray.Count < count.Length)
                    {
                        // New values are added only while the list is shorter than count, which
                        // keeps every list index valid for count.
                        Rgb rgb = new Rgb();
                        rgb.R = clr.R;
                        rgb.G = clr.G;
                        rgb.B = clr.B;
                        rgbArray.Add(rgb);
                    }

                }
            }
        }
    }
}
