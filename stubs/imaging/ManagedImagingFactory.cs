// Stand-in for the Windows Mobile imaging COM factory (imaging.h IImagingFactory, IImage, IBitmapImage),
// which Mono cannot create: images are decoded and resized by System.Drawing and drawn through libgdiplus.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Prireria.DotNetUtils
{
	class ManagedImagingFactory : IImagingFactory
	{
		const uint E_FAIL = 0x80004005;

		public uint CreateImageFromStream() { throw new NotSupportedException(); }
		public uint CreateImageFromFile() { throw new NotSupportedException(); }
		public uint CreateNewBitmap() { throw new NotSupportedException(); }

		/// <summary>
		/// The disposal flag is ignored, because the bytes are read through a MemoryStream over the
		/// caller's array.
		/// </summary>
		public uint CreateImageFromBuffer(byte[] buffer, uint size, BufferDisposalFlag disposalFlag, out IImage image)
		{
			image = null;
			try
			{
				image = new ManagedImage((Bitmap)Image.FromStream(new MemoryStream(buffer, 0, (int)size)));
				return 0;
			}
			catch (ArgumentException)
			{
				return E_FAIL;
			}
		}

		/// <summary>
		/// The pixel format and interpolation hints are ignored, so the resize uses
		/// System.Drawing's defaults, whereas the device factory honours both.
		/// </summary>
		public uint CreateBitmapFromImage(IImage image, uint width, uint height, PixelFormatID pixelFormat, InterpolationHint hints, out IBitmapImage bitmap)
		{
			bitmap = null;
			try
			{
				bitmap = new ManagedImage(new Bitmap(((ManagedImage)image).Bitmap, (int)width, (int)height));
				return 0;
			}
			catch (ArgumentException)
			{
				return E_FAIL;
			}
		}
	}

	class ManagedImage : IImage, IBitmapImage
	{
		// Mono's Image keeps its libgdiplus GpImage* here.
		static FieldInfo nativeImage = typeof(Image).GetField("nativeObject", BindingFlags.NonPublic | BindingFlags.Instance);
		internal Bitmap Bitmap;

		public ManagedImage(Bitmap bitmap)
		{
			Bitmap = bitmap;
		}

		public uint GetImageInfo(out ImageInfo info)
		{
			info = new ImageInfo();
			info.pixelFormat = PixelFormatID.PixelFormat32bppARGB;
			info.Width = (uint)Bitmap.Width;
			info.Height = (uint)Bitmap.Height;
			return 0;
		}

		// On Mono the HDC is the GpGraphics*, held busy by GetHdc: free it for the draw, then take it again.
		// dstRect holds a RECT: left, top, right, bottom.
		public uint Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr srcRect)
		{
			// The source rectangle is ignored, so the whole image is always drawn, whereas the
			// device IImage Draw draws only the given part.
			GdipReleaseDC(hdc, hdc);
			int status = GdipDrawImageRectI(hdc, (IntPtr)nativeImage.GetValue(Bitmap), dstRect.X, dstRect.Y, dstRect.Width - dstRect.X, dstRect.Height - dstRect.Y);
			GdipGetDC(hdc, out hdc);
			return status == 0 ? 0 : 0x80004005;
		}

		public uint GetPhysicalDimension(out Size size) { throw new NotSupportedException(); }
		public uint SetImageFlags(uint flags) { throw new NotSupportedException(); }
		public uint PushIntoSink() { throw new NotSupportedException(); }
		public uint GetThumbnail(uint thumbWidth, uint thumbHeight, out IImage thumbImage) { throw new NotSupportedException(); }
		public int GetSize(out Size size) { throw new NotSupportedException(); }
		public int GetPixelFormatID(out PixelFormatID pixelFormat) { throw new NotSupportedException(); }
		public int LockBits() { throw new NotSupportedException(); }
		public int UnlockBits() { throw new NotSupportedException(); }
		public int GetPalette(out IntPtr pPalette) { throw new NotSupportedException(); }
		public int SetPalette(IntPtr pPalette) { throw new NotSupportedException(); }

		[DllImport("gdiplus.dll")]
		static extern int GdipReleaseDC(IntPtr graphics, IntPtr hdc);
		[DllImport("gdiplus.dll")]
		static extern int GdipGetDC(IntPtr graphics, out IntPtr hdc);
		[DllImport("gdiplus.dll")]
		static extern int GdipDrawImageRectI(IntPtr graphics, IntPtr image, int x, int y, int width, int height);
	}
}
