namespace Prireria.JiveTalk.View
{
	#region ChatCanvasPaintStruct
	// this is only used in ChatCanvas, but must be internal because we need to
	// create an instance of this struct *in* the ChatCanvas
	internal struct ChatCanvasPaintStruct
	{
		/// <summary>
		/// Size of the off-screen paint buffer in pixels.
		/// </summary>
		internal int bufferW;
		internal int bufferH;
		/// <summary>
		/// Rows shared between the old and new buffer positions, which can be reused instead of
		/// repainted.
		/// </summary>
		internal int overlapTop;
		internal int overlapBottom;
		internal int oldBufferBottom;
		internal int oldBufferTop;
		/// <summary>
		/// Vertical range to be covered after scrolling, compared against oldBufferTop and
		/// oldBufferBottom.
		/// </summary>
		internal int newBottom;
		internal int newTop;
	}
	#endregion
}
