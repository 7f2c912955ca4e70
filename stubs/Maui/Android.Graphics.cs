// Stand-in for Android's PDF renderer and what it draws on: Android.Graphics.Pdf.PdfRenderer and its Page,
// Android.OS.ParcelFileDescriptor, Java.IO.File, Android.Graphics.Bitmap and Color. Pages are rendered by PDFtoImage.
using Android.Graphics;
using PDFtoImage;
using SkiaSharp;

namespace Java.IO
{
    public class File : Lang.Object
    {
        public File(string path) => Path = path;

        internal string Path { get; }
    }
}

namespace Android.OS
{
    [Flags]
    public enum ParcelFileMode { ReadOnly = 0x10000000 }

    public sealed class ParcelFileDescriptor : Java.Lang.Object
    {
        private ParcelFileDescriptor(string path) => Path = path;

        internal string Path { get; }

        /// <summary>
        /// The mode is ignored and a missing file throws System.IO.FileNotFoundException, not
        /// Java.IO.FileNotFoundException as on Android.
        /// </summary>
        public static ParcelFileDescriptor? Open(Java.IO.File? file, ParcelFileMode mode) =>
            System.IO.File.Exists(file?.Path) ? new ParcelFileDescriptor(file!.Path) : throw new FileNotFoundException(file?.Path);
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        private readonly int _argb;

        private Color(int argb) => _argb = argb;

        public static Color White => new(unchecked((int)0xFFFFFFFF));

        public static implicit operator int(Color color) => color._argb;

        public static int GetRedComponent(int color) => (color >> 16) & 0xFF;

        public static int GetGreenComponent(int color) => (color >> 8) & 0xFF;

        public static int GetBlueComponent(int color) => color & 0xFF;
    }

    public class Rect : Java.Lang.Object { }

    public class Matrix : Java.Lang.Object { }

    // ARGB pixels; a new bitmap is transparent black.
    public sealed class Bitmap : Java.Lang.Object
    {
        private readonly int[] _pixels;

        private Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            _pixels = new int[width * height];
        }

        public sealed class Config : Java.Lang.Object
        {
            public static Config? Argb8888 { get; } = new();

            public static Config? Rgb565 { get; } = new();
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>
        /// The config is ignored, so an Rgb565 bitmap keeps alpha like Argb8888, unlike Android,
        /// where RGB_565 has no alpha.
        /// </summary>
        public static Bitmap? CreateBitmap(int width, int height, Config? config) => new(width, height);

        /// <summary>
        /// Only the whole array is bounds-checked: an x past the width reads a pixel of the next
        /// row, where Android throws IllegalArgumentException.
        /// </summary>
        public int GetPixel(int x, int y) => _pixels[y * Width + x];

        public void EraseColor(int color) => Array.Fill(_pixels, color);

        // Draws an image of the same size over the pixels, blended by its alpha.
        internal void DrawOver(SKBitmap image)
        {
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    var top = image.GetPixel(x, y);
                    var under = _pixels[y * Width + x];
                    int Blend(byte over, int below) => (over * top.Alpha + below * (255 - top.Alpha)) / 255;
                    var alpha = top.Alpha + ((under >>> 24) * (255 - top.Alpha)) / 255;
                    _pixels[y * Width + x] = (alpha << 24) | (Blend(top.Red, (under >> 16) & 0xFF) << 16)
                        | (Blend(top.Green, (under >> 8) & 0xFF) << 8) | Blend(top.Blue, under & 0xFF);
                }
            }
        }
    }
}

namespace Android.Graphics.Pdf
{
    public enum PdfRenderMode { ForDisplay = 1 }

    public sealed class PdfRenderer : Java.Lang.Object
    {
        private readonly byte[] _pdf;

        public PdfRenderer(Android.OS.ParcelFileDescriptor input)
        {
            _pdf = System.IO.File.ReadAllBytes(input.Path);
            PageCount = Conversion.GetPageCount(_pdf);
        }

        public int PageCount { get; }

        /// <summary>
        /// Any number of pages may be open at once here, while Android's renderer throws
        /// IllegalStateException when a page is opened before the current one is closed.
        /// </summary>
        public Page? OpenPage(int index) => new(_pdf, index);

        public sealed class Page : Java.Lang.Object
        {
            private readonly byte[] _pdf;
            private readonly int _index;

            internal Page(byte[] pdf, int index)
            {
                _pdf = pdf;
                _index = index;
                var size = Conversion.GetPageSize(pdf, index);
                Width = (int)Math.Round(size.Width);
                Height = (int)Math.Round(size.Height);
            }

            // The page size in points.
            public int Width { get; }

            public int Height { get; }

            // Draws the page's content over the whole bitmap; where the page is blank the bitmap stays as it was.
            public void Render(Bitmap destination, Rect? destClip, Matrix? transform, PdfRenderMode renderMode)
            {
                using var image = Conversion.ToImage(_pdf, _index, options: new RenderOptions
                {
                    Width = destination.Width,
                    Height = destination.Height,
                    WithAspectRatio = false,
                    BackgroundColor = SKColors.Transparent
                });
                destination.DrawOver(image);
            }
        }
    }
}
