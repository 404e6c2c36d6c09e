/*
 * Declares interop types for native Windows CE drawing and shell calls. They cover the
 * BLENDFUNCTION layout and its byte constants for alpha blending, the imaging COM interfaces with
 * their pixel-format, interpolation and buffer-disposal enums, the ImageInfo struct those
 * interfaces fill, and the SHELLEXECUTEEX layout. Struct field order and interface method order
 * must match the native definitions, because marshalling goes by position, not by name.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace Prireria.DotNetUtils
{
	
	/// <summary>
	/// Only the zero value is defined.
	/// </summary>
	[Flags]
	public enum BlendFlags : byte
	{
		Zero = 0x0,
	}

	/// <summary>
	/// Four bytes in declaration order, matching native BLENDFUNCTION. The fields are plain bytes,
	/// so the enum values below must be cast to byte to fill them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BlendFunction
	{
		public byte BlendOp;
		public byte BlendFlags;
		public byte SourceConstantAlpha;
		public byte AlphaFormat;
	}

	public enum BlendOperation : byte
	{
		AC_SRC_OVER = 0x0,
	}

	/// <summary>
	/// The two ends of the 0–255 constant alpha byte; values in between are valid too.
	/// </summary>
	public enum SourceConstantAlpha : byte
	{
		Transparent = 0,
		Opaque = 255,
	}

	public enum AlphaFormat : byte
	{
		/// <summary>
		/// Marks the source bitmap as carrying per-pixel alpha.
		/// </summary>
		AC_SRC_ALPHA = 0x1,
	}

	
	public enum BufferDisposalFlag : int
	{
		BufferDisposalFlagNone = 0,			// Image Class automatically tracks critical region
		BufferDisposalFlagGlobalFree = 1,	// call GlobalFree, Buffer created by GlobalAlloc
		BufferDisposalFlagCoTaskMemFree = 2,// call CoTaskMemFree, Buffer created by CoTaskMemAlloc
		BufferDisposalFlagUnmapView = 3,	// call UnmapViewOfFile
	}

	/// <summary>
	/// Each format packs an index in the low byte, bits per pixel in the next byte, and property
	/// flags above. For example, 32bppARGB is 10 | (32 &lt;&lt; 8) | 0x40000 | 0x20000 | 0x200000 =
	/// 0x0026200A.
	/// </summary>
	public enum PixelFormatID
	{
		PixelFormatIndexed      = 0x00010000, // Indexes into a palette
		PixelFormatGDI          = 0x00020000, // Is a GDI-supported format
		PixelFormatAlpha        = 0x00040000, // Has an alpha component
		PixelFormatPAlpha       = 0x00080000, // Pre-multiplied alpha
		PixelFormatExtended     = 0x00100000, // Extended color 16 bits/channel
		PixelFormatCanonical    = 0x00200000,

		PixelFormatUndefined    = 0,
		PixelFormatDontCare     = 0,

		PixelFormat1bppIndexed  = (1 | ( 1 << 8) | PixelFormatIndexed | PixelFormatGDI),
		PixelFormat4bppIndexed  = (2 | ( 4 << 8) | PixelFormatIndexed | PixelFormatGDI),
		PixelFormat8bppIndexed  = (3 | ( 8 << 8) | PixelFormatIndexed | PixelFormatGDI),
		PixelFormat16bppRGB555  = (5 | (16 << 8) | PixelFormatGDI),
		PixelFormat16bppRGB565  = (6 | (16 << 8) | PixelFormatGDI),
		PixelFormat16bppARGB1555= (7 | (16 << 8) | PixelFormatAlpha | PixelFormatGDI),
		PixelFormat24bppRGB     = (8 | (24 << 8) | PixelFormatGDI),
		PixelFormat32bppRGB     = (9 | (32 << 8) | PixelFormatGDI),
		PixelFormat32bppARGB    = (10 | (32 << 8) | PixelFormatAlpha | PixelFormatGDI | PixelFormatCanonical),
		PixelFormat32bppPARGB   = (11 | (32 << 8) | PixelFormatAlpha | PixelFormatPAlpha | PixelFormatGDI),
		PixelFormat48bppRGB     = (12 | (48 << 8) | PixelFormatExtended),
		PixelFormat64bppARGB    = (13 | (64 << 8) | PixelFormatAlpha | PixelFormatCanonical | PixelFormatExtended),
		PixelFormat64bppPARGB   = (14 | (64 << 8) | PixelFormatAlpha  | PixelFormatPAlpha | PixelFormatExtended),

		/// <summary>
		/// One past the highest format index, 14; it is not a full format value.
		/// </summary>
		PixelFormatMax          = 15
	}

	public enum InterpolationHint
	{
		InterpolationHintDefault          = 0,
		InterpolationHintNearestNeighbor  = 1,
		InterpolationHintBilinear         = 2,
		InterpolationHintAveraging        = 3,
		InterpolationHintBicubic          = 4
	}

	// Slots in imaging.h order; the unused ones before CreateBitmapFromImage are placeholders.
	[ComVisible(true), ComImport,
	Guid("327ABDA7-072B-11D3-9D7B-0000F81EF32E"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IImagingFactory
	{
		/// <summary>
		/// PreserveSig returns the native HRESULT as a number instead of throwing, so callers must
		/// check it; 0 means success.
		/// </summary>
		[PreserveSig]
		uint CreateImageFromStream();
		[PreserveSig]
		uint CreateImageFromFile();
		[PreserveSig]
		uint CreateImageFromBuffer([MarshalAs(UnmanagedType.LPArray)] byte[] buffer, uint size, BufferDisposalFlag disposalFlag, [Out] out IImage image);
		[PreserveSig]
		uint CreateNewBitmap();
		/// <summary>
		/// Produces a bitmap of the given size and pixel format from an image, scaling it with the
		/// given interpolation hint.
		/// </summary>
		[PreserveSig]
		uint CreateBitmapFromImage(IImage image, uint width, uint height, PixelFormatID pixelFormat, InterpolationHint hints, [Out] out IBitmapImage bitmap);
	}

	[ComVisible(true), ComImport,
	Guid("327ABDA9-072B-11D3-9D7B-0000F81EF32E"),
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IImage
	{
		/// <summary>
		/// Slots follow the native IImage order, because the runtime binds COM methods by position.
		/// </summary>
		[PreserveSig]
		uint GetPhysicalDimension([Out] out Size size);
		[PreserveSig]
		uint GetImageInfo([Out] out ImageInfo info);	// Retrieves a structure that describes the bitmap's attributes.
		[PreserveSig]
		uint SetImageFlags(uint flags);
		[PreserveSig]
		uint Draw(IntPtr hdc, ref System.Drawing.Rectangle dstRect, IntPtr NULL);
		[PreserveSig]
		uint PushIntoSink();
		[PreserveSig]
		uint GetThumbnail(uint thumbWidth, uint thumbHeight, [Out]out IImage thumbImage);
	}

	[ComVisible(true), ComImport,
	Guid("327ABDAA-072B-11D3-9D7B-0000F81EF32E"), 
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IBitmapImage
	{
		/// <summary>
		/// These return HRESULTs as int, so failures show up as negative values.
		/// </summary>
		[PreserveSig]
		int GetSize([Out] out Size size);
		[PreserveSig]
		int GetPixelFormatID([Out] out PixelFormatID pixelFormat);
		[PreserveSig]
		int LockBits();
		[PreserveSig]
		int UnlockBits();
		[PreserveSig]
		int GetPalette([Out] out IntPtr pPalette);
		[PreserveSig]
		int SetPalette(IntPtr pPalette);
	}

	
	/// <summary>
	/// The first four uint fields hold the 16-byte format GUID as raw parts, so GetImageInfo can
	/// fill the struct directly.
	/// </summary>
	public struct ImageInfo
	{
		public uint GuidPart1;
		public uint GuidPart2;
		public uint GuidPart3;
		public uint GuidPart4;
		public PixelFormatID pixelFormat;
		public uint Width;
		public uint Height;
		public uint TileWidth;
		public uint TileHeight;
		public double Xdpi;
		public double Ydpi;
		public uint Flags;
	}

	
	/// <summary>
	/// cbSize must hold this structure's byte size. The string members are IntPtr, so they must
	/// point to native memory.
	/// </summary>
	public struct SHELLEXECUTEEX
	{
		public uint cbSize;
		public uint fMask;
		public IntPtr hwnd;
		public IntPtr lpVerb;
		public IntPtr lpFile;
		public IntPtr lpParameters;
		public IntPtr lpDirectory;
		public int nShow;
		public IntPtr hInstApp;
		public IntPtr lpIDList;
		public IntPtr lpClass;
		public IntPtr hkeyClass;
		public uint dwHotKey;
		public IntPtr hIcon;
		public IntPtr hProcess;
	}
}
