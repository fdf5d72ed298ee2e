/*
 * Maps a device type to its picture and returns it as a WPF image source. Several device types
 * share one picture, and any type not listed falls back to "NotFound.png". At run time the image
 * comes from the application's resources by pack URI; in the designer it is read from a relative
 * file path and copied into a frozen BitmapImage.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using dalviNo.Extensions;
using dalviNo.Models;

namespace dalviNo.Converters;

public class DeviceTypeToImageSourceConverter : ConverterMarkupExtension<DeviceTypeToImageSourceConverter>
{
	public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// A null value makes this unboxing cast throw.
		DeviceType deviceType = (DeviceType)value;
		string fileName;
        // Only the file name is chosen here; the folder prefix is added below and differs between
        // run time and designer.
        switch (deviceType)
        {
            case DeviceType.CB1:
                fileName = "CB1.png";
                break;
            case DeviceType.CBR:
                fileName = "CBR.png";
                break;
            case DeviceType.CBC:
                fileName = "CBC.png";
                break;
            case DeviceType.CCP:
                fileName = "CCP.png";
                break;
            case DeviceType.CBP:
            case DeviceType.CPP:
            case DeviceType.CPR:
                fileName = "CBP.png";
                break;
            case DeviceType.CPM:
                fileName = "CPM.png";
                break;
            case DeviceType.CVB:
                fileName = "CVB.png";
                break;
            case DeviceType.EYE12:
            case DeviceType.EYE14:
                fileName = "EYE.png";
                break;
            case DeviceType.VZ2_UHD:
                fileName = "VZ_2_UHD.png";
                break;
            case DeviceType.VZ3:
            case DeviceType.VZ3_NEO:
            case DeviceType.VZ8_NEO:
            case DeviceType.VCAM:
            case DeviceType.VZ8_NEOP:
                fileName = "VZ_3.png";
                break;
            case DeviceType.VZ8P_4:
            case DeviceType.VZ8L_4:
            case DeviceType.VZP18:
            case DeviceType.VZP38:
                fileName = "VZ_8.png";
                break;
            case DeviceType.VZ8_UHD:
                fileName = "VZ8_UHD.png";
                break;
            case DeviceType.VZ3_NEO_UHD:
            case DeviceType.VZ8_NEO_UHD:
                fileName = "VZ8neo_UHD.png";
                break;
            case DeviceType.VZ9P:
            case DeviceType.VZ9P_3:
            case DeviceType.VZ9_4L:
            case DeviceType.VZ9_4F:
                fileName = "VZ_9.png";
                break;
            case DeviceType.VZC6:
            case DeviceType.VZC10:
            case DeviceType.VZC11:
            case DeviceType.VZC12:
            case DeviceType.VZC12_2:
            case DeviceType.VZC12_3:
            case DeviceType.VZC30:
            case DeviceType.VZC32:
            case DeviceType.VZC32_3:
            case DeviceType.VZC3D:
                fileName = "VZ_C.png";
                break;
            case DeviceType.CBB_ROCK5T:
            case DeviceType.CPM_ROCK5T:
                fileName = "CBB_ROCK5T.png";
                break;
            case DeviceType.CBP_ROCK5T:
            case DeviceType.CPP_ROCK5T:
                fileName = "CBP_ROCK5T.png";
                break;
            case DeviceType.CBC_WVCORE:
                fileName = "CBC_WVCORE.png";
                break;
            // Covers any value without its own case, so unlisted device types still show a
            // placeholder picture.
            default:
                fileName = "NotFound.png";
                break;
        }

		// A fresh DependencyObject is created only to query the designer flag, which is true when
		// the view is hosted by the XAML designer.
		if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
		{
			// The pack URI resolves a file compiled as a resource into the application assembly.
			return new BitmapImage(new Uri("pack://application:,,,/Resources/device/" + fileName));
		}
		// In the designer the picture is instead read from a path relative to the process's
		// current directory.
		return ToBitmapImage(new Bitmap("dalviNo\\Resources\\device\\" + fileName));
	}

	/// <summary>
	/// Copies a GDI+ bitmap into a WPF BitmapImage by encoding it as PNG in memory and decoding it
	/// back.
	/// </summary>
	private BitmapImage ToBitmapImage(Bitmap bitmap)
	{
		if (bitmap == null)
		{
			throw new ArgumentNullException("bitmap");
		}
		using MemoryStream memoryStream = new MemoryStream();
		bitmap.Save(memoryStream, ImageFormat.Png);
		// Rewinds the stream after Save so the decoder reads from the first byte.
		memoryStream.Position = 0L;
		BitmapImage bitmapImage = new BitmapImage();
		bitmapImage.BeginInit();
		bitmapImage.StreamSource = memoryStream;
		// OnLoad decodes the whole stream during EndInit, so the image stays valid after the using
		// block disposes the stream.
		bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
		bitmapImage.EndInit();
		// Freezing makes the image read-only and usable from other threads.
		bitmapImage.Freeze();
		return bitmapImage;
	}
}
