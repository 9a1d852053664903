/*
 * Rasterizes small pixel-art icons from character grids, builds some of them by overlaying,
 * mirroring or rotating others, and serves scaled and greyed-out copies along with the
 * application's own icon and artwork. Raw draws a name through Draw, which maps each grid
 * character through the palette. Get enlarges the result with nearest-neighbour scaling, and
 * Disabled turns it into a grey silhouette with a white shadow. AppIcon and AppImage read the
 * embedded .ico resource, with BestIcoFrame choosing which frame to use, and fall back to the
 * executable's icon. Every generated bitmap is stored in one shared static cache, so repeated
 * calls return the same Bitmap instance, and disposing it would break later callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace Matahari
{
    // In-code 16x16 pixel icons.
    public static class Icons
    {
        // The application's own icon, resolved from the embedded
        // Matahari.icon.ico resource, falling back to the exe's own icon.
        private const string IcoResource = "Matahari.icon.ico";
        /// <summary>
        /// Holds the resolved icon once found; if both the resource and the executable lookup fail
        /// it stays null, and every later AppIcon read tries again.
        /// </summary>
        private static Icon appIcon;

        // Rasterize the 16x16 pixel art. (pixel art definitions below)
        public static Bitmap Raw(string name)
        {
            Bitmap cached;
            // A cache hit returns the very same Bitmap that earlier callers received, not a copy.
            if (cache.TryGetValue(name, out cached)) return cached;
            // Start from a fully transparent canvas; '.' in the art stays transparent.
            Bitmap b = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            // Composite icons are layered by successive Draw calls; each later layer overwrites
            // only the pixels that its own art colours, so transparent parts of the top layer
            // leave the lower layer visible.
            switch (name)
            {
                case "getall":     // newsgroups + drop arrow
                    // The first copy is drawn shifted two pixels down-right and the second one
                    // pixel up-left over it, giving a stacked pair; pixels pushed off the 16x16
                    // canvas are dropped inside Draw.
                    Draw(b, "news", 2, 2);
                    Draw(b, "news", -1, -1);
                    Draw(b, "arrowdown_g", 0, 2);
                    break;
                case "getgroup":   // newsgroups + arrow
                    Draw(b, "news", 0, 0);
                    Draw(b, "arrowdown_g", 0, 2);
                    break;
                case "bodies":     // doc + arrow
                    Draw(b, "doc", -1, 0);
                    Draw(b, "arrowdown_g", 1, 2);
                    break;
                case "post":       // a note being written on a doc
                    Draw(b, "doc", -1, 0);
                    Draw(b, "pencil", 1, 0);
                    break;
                case "followup":   // a doc carried onward to the right
                    Draw(b, "doc", -2, 0);
                    Draw(b, "fwd", 1, 0);
                    break;
                case "left":       // right arrow mirrored
                    Draw(b, "right", 0, 0);
                    // RotateFlip acts on the whole canvas after drawing, so the mirror must come
                    // after the Draw call, not before it.
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    break;
                case "down":       // right rotated 90CW points down
                    Draw(b, "right", 0, 0);
                    // A right-pointing arrow turned 90 degrees clockwise points down; up uses 270
                    // degrees for the same reason.
                    b.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case "up":         // 270CW
                    Draw(b, "right", 0, 0);
                    b.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                case "collapse":   // expand triangle rotated to point down
                    Draw(b, "expand", 0, 0);
                    b.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case "nextunread": // right arrow with a star
                    Draw(b, "right", 0, 0);
                    // The star ignores the offset and always lands at the same fixed pixels near
                    // the top-left corner, drawn over the arrow.
                    Draw(b, "star", 0, 0);
                    break;
                default:   // plain name ("doc", "find", "pencil", ...)
                    // A name that has no art entry produces a fully transparent bitmap, and that
                    // blank bitmap is still cached under the name.
                    Draw(b, name, 0, 0);
                    break;
            }
            // The key is the bare name, which Get also relies on for size 16, so both methods
            // share one entry for the base size.
            cache[name] = b;
            return b;
        }

        /// <summary>
        /// Copies one art grid onto the bitmap shifted by (dx, dy), clipping anything that falls
        /// outside the 16x16 area.
        /// </summary>
        private static void Draw(Bitmap b, string name, int dx, int dy)
        {
            if (name == "star")
            {
                // A five-pixel plus shape centred on (2,2), painted in the palette's orange.
                int[][] s = new int[5][] { new int[]{2,1}, new int[]{2,2}, new int[]{2,3}, new int[]{1,2}, new int[]{3,2} };
                foreach (int[] p in s)
                    b.SetPixel(p[0], p[1], Pal['o']);
                return;
            }
            string[] rows;
            // An unknown name leaves the bitmap untouched rather than throwing.
            if (!Art.TryGetValue(name, out rows)) return;
            // Both loops stop at 16 even if a grid has more rows or longer rows, so oversized art
            // is cut off.
            for (int y = 0; y < rows.Length && y < 16; y++)
                for (int x = 0; x < rows[y].Length && x < 16; x++)
                {
                    int px = x + dx, py = y + dy;   // shifted into the 'down-right' direction
                    // Example: with dx = -1, art column 0 maps to px = -1 and is skipped, while
                    // column 15 lands on px = 14.
                    if (px < 0 || py < 0 || px > 15 || py > 15) continue;
                    Color col;
                    // Characters missing from the palette, '.' included, skip the write entirely,
                    // so whatever a previous layer drew at that pixel survives.
                    if (!Pal.TryGetValue(rows[y][x], out col)) continue;  // '.', unknown = transparent
                    b.SetPixel(px, py, col);
                }
        }

        // Icon at any size: a crisp upscale of the 16x16 art, cached.
        public static Bitmap Get(string name, int size)
        {
            // Example: Get("doc", 32) uses the key "doc@32", which cannot clash with a bare art
            // name unless that name contains '@'.
            string key = name + "@" + size;
            Bitmap cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            Bitmap raw = Raw(name);
            // Size 16 is served straight from Raw's entry, so no second "name@16" entry is made.
            if (size == 16) return raw;
            cached = Scale(raw, size);
            cache[key] = cached;
            return cached;
        }

        private static Bitmap Scale(Bitmap src, int size)
        {
            Bitmap b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                // Nearest-neighbour with a half-pixel offset turns each source pixel into a solid
                // block, e.g. a 2x2 block at size 32, without blurring or shifting the edges by
                // half a pixel.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(src, new Rectangle(0, 0, size, size));
            }
            return b;
        }

        // Disabled state: grey-out with a white drop shadow.
        public static Bitmap Disabled(Bitmap src)
        {
            // The output starts fully transparent, so any pixel the loop never writes stays clear.
            Bitmap b = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                {
                    Color c = src.GetPixel(x, y);
                    // Only coloured pixels contribute; fully transparent source pixels produce
                    // neither grey nor shadow.
                    if (c.A == 0) continue;
                    // The white shadow goes one pixel down-right, and only where the source is
                    // transparent there, so it shows just outside the shape and is never later
                    // overwritten by the grey of a coloured pixel.
                    if (x + 1 < b.Width && y + 1 < b.Height && src.GetPixel(x + 1, y + 1).A == 0)
                        b.SetPixel(x + 1, y + 1, Color.White);                 // drop shadow
                    // Plain average of the channels: yellow (255,255,0) gives 170 and becomes
                    // grey, while light grey (192,192,192) gives 192 and white gives 255, both of
                    // which disappear.
                    int lum = (c.R + c.G + c.B) / 3;
                    // Only the darker parts, mostly outlines, remain as flat grey; lighter fills
                    // are cleared, leaving a hollow silhouette.
                    b.SetPixel(x, y, lum < 180 ? Color.FromArgb(128, 128, 128) : Color.Transparent);
                }
            return b;
        }

        /// <summary>
        /// Reads a manifest resource of this assembly fully into a byte array.
        /// </summary>
        static byte[] Resource(string name)
        {
            using (var s = typeof(Icons).Assembly.GetManifestResourceStream(name))
            {
                // A missing resource yields null instead of an exception, which callers use as the
                // cue to fall back.
                if (s == null) return null;
                using (var m = new MemoryStream())
                {
                    // Copying into memory lets the resource stream be closed before the bytes are
                    // handed out.
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        public static Icon AppIcon   // window + taskbar icon
        {
            get
            {
                // Once resolved, the icon is returned on every call without reading the resource
                // again.
                if (appIcon != null) return appIcon;
                try
                {
                    byte[] ico = Resource(IcoResource);
                    // Any failure to read or parse the embedded icon is swallowed by the catch
                    // below, leaving appIcon null for the fallback.
                    if (ico != null) appIcon = new Icon(new MemoryStream(ico));
                }
                catch { }
                // Second source: the icon associated with the running executable file.
                if (appIcon == null)
                {
                    try { appIcon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
                    catch { }
                }
                // May still be null if neither source worked; AppImage covers that with the
                // system's default application icon.
                return appIcon;
            }
        }

        // The application artwork at the requested size, cached.
        public static Bitmap AppImage(int size)
        {
            // The key starts with a NUL character, so it cannot equal any art name or "name@size"
            // key that Get builds.
            string key = "\0app@" + size;
            Bitmap cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            Bitmap src = null;
            // Exceptions from malformed .ico data are swallowed so that a bad resource falls back
            // to the icon objects instead of failing.
            try { src = BestIcoFrame(Resource(IcoResource), size); } catch { }
            // If AppIcon is null too, the system's generic application icon is used, so src is
            // never null past this line.
            if (src == null) src = (AppIcon ?? SystemIcons.Application).ToBitmap();
            Bitmap b;
            // An exact-size frame is cached as is, without being redrawn.
            if (src.Width == size && src.Height == size) b = src;
            else
            {
                b = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(b))
                {
                    // Whole-multiple upscales of pixel art stay crisp
                    // (16 -> 32, 48, 64), anything else stays smooth
                    bool crisp = size > src.Width && size % src.Width == 0;
                    // Example: a 16-pixel frame requested at 48 gives 48 % 16 == 0 and uses
                    // nearest-neighbour; at 24 the remainder is 8, and any downscale fails size >
                    // src.Width, so both use bicubic.
                    g.InterpolationMode = crisp ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                                                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(src, new Rectangle(0, 0, size, size));
                }
                // The source is disposed only on this branch, because here it was redrawn into b;
                // on the exact-size branch src itself is what gets cached.
                src.Dispose();
            }
            cache[key] = b;
            return b;
        }

        // An .ico is several images at fixed sizes. We prefer the smallest
        // frame which meets or exceeds what is needed; the largest one below
        // it if no frame meets the size requested. Either way, the caller
        // resizes it to exactly the size asked for.
        private static Bitmap BestIcoFrame(byte[] ico, int size)
        {
            // An ICO file starts with a 6-byte header: a reserved word, a type word that is 1 for
            // icons, and the image count at offset 4; data too short or of another type is
            // rejected.
            if (ico == null || ico.Length < 6 || BitConverter.ToUInt16(ico, 2) != 1) return null;
            // best is the index of the chosen directory entry and bestSize its width, -1 and 0
            // meaning none chosen yet.
            int n = BitConverter.ToUInt16(ico, 4), best = -1, bestSize = 0;
            for (int i = 0; i < n; i++)
            {
                // Directory entries are 16 bytes each, starting right after the header; the first
                // byte is the width, where 0 stands for 256.
                int e = ico[6 + 16 * i];
                if (e == 0) e = 256;
                // Example with frames 16, 32 and 48 and a request for 24: 16 is taken first, 32
                // replaces it because it meets the size while 16 did not, and 48 loses to the
                // smaller 32. A request for 64 ends on 48, the largest frame below it.
                bool better = best < 0
                    || (e >= size && (bestSize < size || e < bestSize))
                    || (e < size && bestSize < size && e > bestSize);
                if (better)
                {
                    best = i; bestSize = e;
                }
            }
            // Only happens when the header declares zero images.
            if (best < 0) return null;
            int p = 6 + 16 * best;
            // Within a directory entry, offset 8 holds the byte length of the image data and
            // offset 12 holds its position in the file.
            int len = BitConverter.ToInt32(ico, p + 8), off = BitConverter.ToInt32(ico, p + 12);
            // Frames beginning with the PNG signature bytes 0x89 'P' are stored as embedded PNG
            // data and are decoded as images rather than through Icon.
            if (len > 8 && ico[off] == 0x89 && ico[off + 1] == 0x50)        // PNG-compressed frame
            {
                // new Bitmap(img) copies the decoded picture, so the result stays usable after the
                // stream and the Image are disposed.
                using (var m = new MemoryStream(ico, off, len))
                using (Image img = Image.FromStream(m))
                    return new Bitmap(img);
            }
            // Non-PNG frames are handed back to Icon with the whole file, which picks the frame
            // closest to the chosen width and height.
            using (var m = new MemoryStream(ico))
            using (Icon ic = new Icon(m, bestSize, bestSize))
                return ic.ToBitmap();
        }

        /// <summary>
        /// Lists every name Raw can draw: each art grid first, then the composite names. The star
        /// overlay is absent because it is not a grid.
        /// </summary>
        public static IEnumerable<string> Names
        {
            get
            {
                foreach (string n in Art.Keys) yield return n;
                // These strings match the composite cases in Raw's switch and need to be kept in
                // step with it.
                foreach (string n in new string[]{"getall","getgroup","bodies","post","followup",
                                                 "left","down","up","collapse","nextunread"})
                    yield return n;
            }
        }

        // Dev helper: dumps every icon to 'dir/name.png' at 16x16,
        // and the toolbar's icons as one strip to 'dir/_toolbar.png'.
        public static void Export(string dir)
        {
            // Creating an already existing directory does nothing, so exporting twice into the
            // same folder works.
            Directory.CreateDirectory(dir);
            // Each icon is saved at its base 16x16 size via Raw, which also fills the cache as a
            // side effect.
            foreach (string n in Names)
                Raw(n).Save(Path.Combine(dir, n + ".png"), ImageFormat.Png);
            // The strip is 16 pixels per entry, and the icons are drawn left to right in the order
            // of this array.
            string[] ti = MainForm.ToolbarIcons;
            // Only the strip is disposed; the bitmaps from Raw belong to the cache and stay alive.
            using (Bitmap strip = new Bitmap(16 * ti.Length, 16, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(strip))
                    for (int i = 0; i < ti.Length; i++)
                        g.DrawImage(Raw(ti[i]), i * 16, 0);
                // The strip is written after the Graphics object has been disposed, so all drawing
                // has finished before saving.
                strip.Save(Path.Combine(dir, "_toolbar.png"), ImageFormat.Png);
            }
        }

        // Palette: one character per colour, '.' = transparent.
        private static readonly Dictionary<char, Color> Pal = new Dictionary<char, Color>
        {
            { 'k', Color.FromArgb(0, 0, 0) },
            { 'w', Color.FromArgb(255, 255, 255) },
            { 'g', Color.FromArgb(192, 192, 192) },
            { 'd', Color.FromArgb(128, 128, 128) },
            { 'r', Color.FromArgb(255, 0, 0) },
            { 'R', Color.FromArgb(128, 0, 0) },
            { 'y', Color.FromArgb(255, 255, 0) },
            { 'Y', Color.FromArgb(128, 128, 0) },
            { 'l', Color.FromArgb(0, 255, 0) },
            { 'G', Color.FromArgb(0, 128, 0) },
            { 'c', Color.FromArgb(0, 255, 255) },
            { 'C', Color.FromArgb(0, 128, 128) },
            { 'b', Color.FromArgb(0, 0, 255) },
            { 'B', Color.FromArgb(0, 0, 128) },
            { 'm', Color.FromArgb(255, 0, 255) },
            { 'M', Color.FromArgb(128, 0, 128) },
            { 'p', Color.FromArgb(255, 255, 204) },
            { 'o', Color.FromArgb(255, 153, 0) },
            { 's', Color.FromArgb(255, 204, 153) },
            { 'n', Color.FromArgb(153, 102, 51) },
            { 'f', Color.FromArgb(255, 204, 102) },
            { 'e', Color.FromArgb(153, 204, 255) },
            { 'h', Color.FromArgb(224, 224, 224) },
            { 'v', Color.FromArgb(102, 102, 153) },
        };

        // Pixel art definitions: 16 rows of 16 columns each.
        private static readonly Dictionary<string, string[]> Art = new Dictionary<string, string[]>
        {
            ["news"] = new[] {
                "................", "................", ".kkkkkkkkkkkkk..", ".kwwwwwwwwwwwkd.",
                ".kwkkkkkwgggwkd.", ".kwkkkkkwwwwwkd.", ".kwwwwwwwgggwkd.", ".kwgggggwwwwwkd.",
                ".kwwwwwwwgggwkd.", ".kwgggggwwwwwkd.", ".kwwwwwwwgggwkd.", ".kwgggggggggwkd.",
                ".kwwwwwwwwwwwkd.", ".kkkkkkkkkkkkkd.", "..dddddddddddd..", "................" },
            ["newsunread"] = new[] {
                "................", "................", ".kkkkkkkkkkkkk..", ".kpppppppppppkd.",
                ".kpBBBBBpgggpkd.", ".kpBBBBBppppkkd.", ".kppppppppggpkd.", ".kpgggggpppppkd.",
                ".kppppppppggpkd.", ".kpgggggpppppkd.", ".kppppppppggpkd.", ".kpgggggggggpkd.",
                ".kpppppppppppkd.", ".kkkkkkkkkkkkkd.", "..dddddddddddd..", "................" },
            ["server"] = new[] {
                "................", "..kkkkkkkkkkkk..", "..kggggggggggkd.", "..kgddddddddwkd.",
                "..kgdBBBBBBkwkd.", "..kgdBcBBBBkwkd.", "..kgdBBBBBBkwkd.", "..kgdBBBBBBkwkd.",
                "..kgdkkkkkkkwkd.", "..kgwwwwwwwwwkd.", "..kggggggggGgkd.", "..kkkkkkkkkkkkd.",
                "....dkkggkkdd...", "...kkkkkkkkkk...", "...kggggggggkd..", "...kkkkkkkkkkd.." },
            ["folder"] = new[] {
                "................", "................", "..kkkkk.........", ".kfyfyfk........",
                "kfyfyfyfkkkkkk..", "kyyyyyyyyyyyyfk.", "kyffffffffffffkd", "kyffffffffffffkd",
                "kyffffffffffffkd", "kyffffffffffffkd", "kyffffffffffffkd", "kyffffffffffffkd",
                "knnnnnnnnnnnnnkd", "kkkkkkkkkkkkkkkd", ".ddddddddddddddd", "................" },
            ["doc"] = new[] {
                "................", "..kkkkkkkk......", "..kwwwwwwkk.....", "..kwwwwwwkwk....",
                "..kwddddwkkkk...", "..kwwwwwwwwwk...", "..kwdddddddwk...", "..kwwwwwwwwwk...",
                "..kwdddddddwk...", "..kwwwwwwwwwk...", "..kwdddddwwwk...", "..kwwwwwwwwwk...",
                "..kwdddddddwk...", "..kwwwwwwwwwk...", "..kkkkkkkkkkk...", "................" },
            ["arrowdown_g"] = new[] {
                "................", "................", "................", "................",
                "................", "................", "..........kkk...", "..........klk...",
                "..........klk...", "........kkklkkk.", ".........klllk..", "..........klk...",
                "...........k....", "................", "................", "................" },
            ["mark"] = new[] {
                "................", ".....kkkkkk.....", ".....kbbbbk.....", ".....kbbbbk.....",
                ".....kbbbbk.....", ".....kbbbbk.....", "..kkkkbbbbkkkk..", "...kbbbbbbbbk...",
                "....kbbbbbbk....", ".....kbbbbk.....", "......kbbk......", ".......kk.......",
                "................", "..kkkkkkkkkkkk..", "..kBBBBBBBBBBk..", "..kkkkkkkkkkkk.." },
            ["stop"] = new[] {
                "................", ".....RRRRRR.....", "....RrrrrrrR....", "...RrrrrrrrrR...",
                "..RrrrrrrrrrrR..", ".RrrrrrrrrrrrrR.", ".RrrrrrrrrrrrrR.", ".RrwwwwwwwwwwrR.",
                ".RrwwwwwwwwwwrR.", ".RrrrrrrrrrrrrR.", ".RrrrrrrrrrrrrR.", "..RrrrrrrrrrrR..",
                "...RrrrrrrrrR...", "....RrrrrrrR....", ".....RRRRRR.....", "................" },
            ["check"] = new[] {
                "................", "................", "................", ".............G..",
                "............GG..", "...........GGG..", "..........GGG...", "..G......GGG....",
                "..GG....GGG.....", "..GGG..GGG......", "...GGGGGG.......", "....GGGG........",
                ".....GG.........", "................", "................", "................" },
            ["spell"] = new[] {
                "................", ".BB..BBB...BBB..", "B..B.B..B.B...B.", "B..B.B..B.B.....",
                "BBBB.BBB..B.....", "B..B.B..B.B.....", "B..B.B..B.B...B.", "B..B.BBB...BBB..",
                "................", ".............G..", "............GG..", "..G........GG...",
                "..GG......GG....", "...GG...GGG.....", "....GGGGG.......", ".....GGG........" },
            ["cross"] = new[] {
                "................", "................", "................", "...RR......RR...",
                "...RrR....RrR...", "....RrR..RrR....", ".....RrRRrR.....", "......RrrR......",
                "......RrrR......", ".....RrRRrR.....", "....RrR..RrR....", "...RrR....RrR...",
                "...RR......RR...", "................", "................", "................" },
            ["watch"] = new[] {
                "................", "................", "................", "................",
                "k..............k", ".k............k.", ".kkkkkk..kkkkkk.", ".kwccck..kwccck.",
                ".kwcccckkkcccck.", ".kcccck..kcccck.", ".kcccck..kcccck.", "..kkkk....kkkk..",
                "................", "................", "................", "................" },
            ["ignore"] = new[] {
                "................", ".....rrrrrr.....", "...rrrrrrrrrr...", "..rrr......rrr..",
                "..rrrr......rr..", ".rr.rrr......rr.", ".rr..rrr.....rr.", ".rr...rrr....rr.",
                ".rr....rrr...rr.", ".rr.....rrr..rr.", ".rr......rrr.rr.", "..rr......rrrr..",
                "..rrr......rrr..", "...rrrrrrrrrr...", ".....rrrrrr.....", "................" },
            ["keep"] = new[] {
                "................", "................", ".....dddddd.....", "....dd....dd....",
                "....d......d....", "....d......d....", "....d......d....", "..kkkkkkkkkkkk..",
                "..kyyyyyyyyyyk..", "..kyyyykkyyyyk..", "..kyyyykkyyyyk..", "..kyyyyykyyyyk..",
                "..kyyyyyyyyyyk..", "..kYYYYYYYYYYk..", "..kkkkkkkkkkkk..", "................" },
            ["right"] = new[] {
                "................", "................", "................", "........k.......",
                "........kk......", "........klk.....", ".kkkkkkkkllk....", ".kllllllllllk...",
                ".kGGGGGGGGGGGk..", ".kGGGGGGGGGGk...", ".kkkkkkkkGGk....", "........kGk.....",
                "........kk......", "........k.......", "................", "................" },
            ["pencil"] = new[] {
                "................", "................", "..............R.", ".............RRR",
                "............yRR.", "...........yyY..", "..........yyY...", ".........yyY....",
                "........yyY.....", ".......yyY......", "......syY.......", ".....ssY........",
                ".....kk.........", "................", "................", "................" },
            ["fwd"] = new[] {
                "................", "................", "................", "................",
                "................", "................", "................", "................",
                "...........k....", "...........kk...", ".......kkkkklk..", ".......klllllGk.",
                ".......kGGGGGk..", "...........kk...", "...........k....", "................" },
            ["find"] = new[] {
                "................", "...kkkkk........", "..kwwccck.......", ".kwwcccccck.....",
                ".kwcccccccck....", ".kccccccccck....", ".kccccccccck....", ".kccccccccck....",
                "..kccccccck.....", "...kkkkkkknn....", "..........nnn...", "...........nnn..",
                "............nnn.", ".............nn.", "................", "................" },
            ["book"] = new[] {
                "................", "..kkkkkkkkkkkk..", ".kBBBBBBBBBBBBk.", ".kBbbbbbbbbbbBk.",
                ".kBbwwwwwwwwbBk.", ".kBbwkkkkkkwbBk.", ".kBbwwwwwwwwbBk.", ".kBbbbbbbbbbbBk.",
                ".kBbbbbbbbbbbBk.", ".kBbbbbbbbbbbBk.", ".kBbbbbbbbbbbBk.", ".kBbbbbbbbbbbBk.",
                ".kBBBBBBBBBBBBk.", ".kwgwgwgwgwgwgk.", "..kkkkkkkkkkkkk.", "................" },
            ["online"] = new[] {
                "................", ".........kkkk...", "........kyyyk...", ".......kyyyk....",
                "......kyyyk.....", ".....kyyyk......", "....kyyyykkkk...", "...kyyyyyyyyk...",
                "...kkkkyyyyk....", "......kyyyk.....", ".....kyyyk......", "....kyyyk.......",
                "....kyyk........", "...kyyk.........", "...kkk..........", "................" },
            ["offline"] = new[] {
                "................", "................", "...kkk.....kkk..", "...kgk.....kgk..",
                "...kgk.....kgk..", "..kkkkkk.kkkkkk.", "..kggggk.kggggk.", "..kggggk.kggggk.",
                "..kddddk.kddddk.", "...kddk...kddk..", "....kk.....kk...", "....kk.....kk...",
                "....kk.....kk...", "................", "................", "................" },
            ["options"] = new[] {
                "................", "......kkkk......", "...kk.kddk.kk...", "..kddkkggkkddk..",
                "..kdggggggggdk..", "...kggkkkkggk...", ".kkkgkk..kkgkkk.", ".kdggk....kggdk.",
                ".kdggk....kggdk.", ".kkkgkk..kkgkkk.", "...kggkkkkggk...", "..kdggggggggdk..",
                "..kddkkggkkddk..", "...kk.kddk.kk...", "......kkkk......", "................" },
            ["help"] = new[] {
                "................", ".....kkkkkk.....", "....kBBBBBBk....", "...kBBkkkkBBk...",
                "...kBk....kBk...", "...kkk....kBk...", ".........kBBk...", "........kBBk....",
                ".......kBBk.....", ".......kBk......", ".......kkk......", "................",
                ".......kkk......", ".......kBk......", ".......kkk......", "................" },
            ["save"] = new[] {
                "................", ".kkkkkkkkkkkkkk.", ".kBkwwwwwwwwkBk.", ".kBkwwwwwwwwkBk.",
                ".kBkwwwwwwwwkBk.", ".kBkwwwwwwwwkBk.", ".kBBkkkkkkkkBBk.", ".kBBBBBBBBBBBBk.",
                ".kBBkkkkkkkkBBk.", ".kBBkggkkkkgkBk.", ".kBBkggkkkkgkBk.", ".kBBkggkkkkgkBk.",
                "..kBkkkkkkkkkBk.", "...kkkkkkkkkkkk.", "................", "................" },
            ["print"] = new[] {
                "................", "....kkkkkkkk....", "....kwwwwwwk....", "....kwkkkkwk....",
                "....kwwwwwwk....", "..kkkkkkkkkkkk..", ".kggggggggggggk.", ".kgwwwwwwwwwwgk.",
                ".kggggggggglggk.", ".kddddddddddddk.", ".kgkwwwwwwwwkgk.", ".kkkwkkkkkkwkkk.",
                "....kwwwwwwk....", "....kkkkkkkk....", "................", "................" },
            ["expand"] = new[] {
                "................", "................", "................", "................",
                "......k.........", "......kk........", "......kwk.......", "......kwwk......",
                "......kwk.......", "......kk........", "......k.........", "................",
                "................", "................", "................", "................" },
            ["mine"] = new[] {
                "................", "................", "................", "......kkkk......",
                ".....kssssk.....", ".....kskskk.....", ".....kssssk.....", "......kssk......",
                "....kkGGGGkk....", "...kGGlGGGGGk...", "...kGlGGGGGGk...", "...kGGGGGGGGk...",
                "...kkkkkkkkkk...", "................", "................", "................" },
        };

        /// <summary>
        /// One dictionary serves Raw, Get and AppImage; entries are never removed, so every
        /// distinct name and size stays in memory for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
    }
}
