// Stand-in for Silverlight's media types (System.Windows.Media, .Imaging): colours, brushes, fonts,
// transforms and bitmaps. Nothing is drawn; images are kept as bytes and are not decoded.
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace System.Windows.Media
{
    [DataContract]
    public struct Color
    {
        [DataMember]
        public byte A { get; set; }

        [DataMember]
        public byte R { get; set; }

        [DataMember]
        public byte G { get; set; }

        [DataMember]
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
        public Stretch Stretch { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; private set; }

        public override string ToString()
        {
            return Source;
        }

        public override bool Equals(object o)
        {
            return o is FontFamily && ((FontFamily)o).Source == Source;
        }

        public override int GetHashCode()
        {
            return Source == null ? 0 : Source.GetHashCode();
        }
    }

    public struct FontWeight
    {
        internal int Weight;

        public override string ToString()
        {
            return Weight.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { Weight = 400 }; } }
    }

    public class Transform : DependencyObject
    {
    }

    public class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DependencyProperty.Reg("X", typeof(double), typeof(TranslateTransform), 0.0);
        public static readonly DependencyProperty YProperty = DependencyProperty.Reg("Y", typeof(double), typeof(TranslateTransform), 0.0);

        public double X
        {
            get { return (double)GetValue(XProperty); }
            set { SetValue(XProperty, value); }
        }

        public double Y
        {
            get { return (double)GetValue(YProperty); }
            set { SetValue(YProperty, value); }
        }
    }

    public class Projection : DependencyObject
    {
    }

    public class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationYProperty = DependencyProperty.Reg("RotationY", typeof(double), typeof(PlaneProjection), 0.0);
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        internal byte[] Bytes;

        public int PixelWidth { get; protected set; }

        public int PixelHeight { get; protected set; }

        public void SetSource(Stream streamSource)
        {
            // Only the encoded bytes are copied; nothing is decoded, so PixelWidth and PixelHeight
            // stay 0, whereas Silverlight decodes the image and sets both sizes.
            MemoryStream copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            // Only the URI is kept, and nothing is loaded from it, so Bytes stays null, unlike
            // Silverlight, which loads the image from the URI.
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        public override string ToString()
        {
            return UriSource == null ? "(image)" : UriSource.OriginalString;
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            // The new bitmap shares the source's byte array rather than holding pixels of its own,
            // so a later SetSource on either one leaves the other unchanged.
            Bytes = source.Bytes;
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
        }
    }

    public static class Extensions
    {
        /// <summary>Writes the bitmap's bytes as they are (the stand-in does not re-encode images).</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (bitmap.Bytes != null) targetStream.Write(bitmap.Bytes, 0, bitmap.Bytes.Length);
        }
    }
}

namespace System.Windows.Media.Effects
{
    public class Effect : DependencyObject
    {
    }
}

namespace System.Windows.Ink
{
    public class Stroke : DependencyObject
    {
    }
}

namespace System.Windows.Documents
{
    public class Inline : DependencyObject
    {
    }
}
