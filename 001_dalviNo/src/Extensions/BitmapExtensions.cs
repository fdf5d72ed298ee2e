using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace dalviNo.Extensions
{
	public static class BitmapExtensions
	{
		/// <summary>
		/// A frozen WPF image of the bitmap (copied through PNG, so transparency is kept), usable
		/// from any thread.
		/// </summary>
		public static ImageSource ToImageSource(this Bitmap bitmap)
		{
			using var stream = new MemoryStream();
			bitmap.Save(stream, ImageFormat.Png);
			stream.Position = 0;

			var image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = stream;
			image.EndInit();
			image.Freeze();

			return image;
		}

		/// <summary>
		/// A new bitmap with the part of the bitmap inside the rectangle, which must lie within it.
		/// </summary>
		public static Bitmap CropBitmap(this Bitmap bitmap, Rectangle cropRect)
		{
			return bitmap.Clone(cropRect, bitmap.PixelFormat);
		}
	}
}
