/*
 * Declares delegate types for SIP-enabled, shutdown, keep-awake and parameterless invoke
 * callbacks, plus the LogLevel enum.
 */
using System;
using Microsoft.WindowsMobile;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsCE.Forms;

using Prireria.DotNetUtils;

using Prireria.JiveTalk.View;
using System.IO.Compression;

namespace Prireria.JiveTalk
{
	public delegate void SIPEnabledDelegate(object sender, Prireria.JiveTalk.View.SIPEnabledEventArgs args);

	public delegate void ShutdownEventHandler(object sender, EventArgs args);
	public delegate void InvokeDelegate();
	public delegate void KeepAwakeChangedEventHandler(object sender, EventArgs args);

	/// <summary>
	/// Declaration order gives TRACE 0 up to SILENT 4.
	/// </summary>
	public enum LogLevel
	{
		TRACE,
		DEBUG,
		INFO,
		ERROR,
		SILENT
	}
}
