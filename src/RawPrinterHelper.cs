/*
 * Sends raw bytes and encoded text to a named Windows printer through the winspool spooler API.
 * StartDocument opens the printer and starts a document and a page, the Write methods pass bytes
 * to WritePrinter and silently do nothing while closed, and Close ends the page and document and
 * releases the handle; Dispose and the finalizer also call Close. A zero handle is the only closed
 * state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

public sealed class RawPrinterHelper : IDisposable
{
	private string printerName;

	private IntPtr printerHandle = IntPtr.Zero;

	private RawPrinterHelper.DocInfo docInfo;

	/// <summary>
	/// Text encoding for WriteString and the methods built on it; code page 866 by default and
	/// replaceable by callers.
	/// </summary>
	public Encoding Encoding = Encoding.GetEncoding(866);

	private static byte[] newLine;

	private static byte[] formFeed;

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinter", SetLastError = true)]
	private static extern bool OpenPrinter(string name, ref IntPtr handle, int defaults);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinter", SetLastError = true)]
	private static extern int StartDocPrinter(IntPtr handle, int level, ref RawPrinterHelper.DocInfo info);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "StartPagePrinter", ExactSpelling = true, SetLastError = true)]
	private static extern bool StartPagePrinter(IntPtr handle);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "WritePrinter", ExactSpelling = true, SetLastError = true)]
	private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, ref int written);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "EndPagePrinter", ExactSpelling = true, SetLastError = true)]
	private static extern bool EndPagePrinter(IntPtr handle);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "EndDocPrinter", ExactSpelling = true, SetLastError = true)]
	private static extern bool EndDocPrinter(IntPtr handle);

	[DllImport("winspool.drv", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true)]
	private static extern bool ClosePrinter(IntPtr handle);

	public RawPrinterHelper(string name)
	{
		printerName = name;
		// The printer is not opened here; the data type is set once and reused by each later
		// StartDocument.
		docInfo.DataType = StringTable.Get(-955108730);
	}

	static RawPrinterHelper()
	{
		newLine = new byte[2]
		{
			13,
			10
		};
		formFeed = new byte[1]
		{
			12
		};
	}

	~RawPrinterHelper()
	{
		this.Close();
	}

	public void StartDocument()
	{
		this.StartDocument(string.Empty);
	}

	/// <summary>
	/// Does nothing when already open, so a second call keeps the first document name. Each failure
	/// undoes the steps already done, so a failed call leaves the handle zero and the object
	/// closed.
	/// </summary>
	public void StartDocument(string documentName)
	{
		if (!this.IsOpen())
		{
			if (!OpenPrinter(printerName, ref printerHandle, 0))
			{
				// Reset so IsOpen reports closed whatever OpenPrinter left in the handle.
				printerHandle = IntPtr.Zero;
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			docInfo.DocName = ((documentName == null) ? string.Empty : documentName);
			if (StartDocPrinter(printerHandle, 1, ref docInfo) == 0)
			{
				// The error code is read before the cleanup calls, which could replace the
				// thread's last error.
				int error = Marshal.GetLastWin32Error();
				ClosePrinter(printerHandle);
				printerHandle = IntPtr.Zero;
				throw new Win32Exception(error);
			}
			if (!StartPagePrinter(printerHandle))
			{
				int error = Marshal.GetLastWin32Error();
				EndDocPrinter(printerHandle);
				ClosePrinter(printerHandle);
				printerHandle = IntPtr.Zero;
				throw new Win32Exception(error);
			}
		}
	}

	/// <summary>
	/// Repeated calls do nothing; the results of the end and close calls are not checked, and the
	/// handle is zeroed last.
	/// </summary>
	public void Close()
	{
		if (this.IsOpen())
		{
			EndPagePrinter(printerHandle);
			EndDocPrinter(printerHandle);
			ClosePrinter(printerHandle);
			printerHandle = IntPtr.Zero;
		}
	}

	public void WriteString(string text)
	{
		if (this.IsOpen())
		{
			int written = 0;
			byte[] array = Encoding.GetBytes(text);
			if (!WritePrinter(printerHandle, array, array.Length, ref written))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}

	public void WriteBytes(byte[] data)
	{
		if (IsOpen())
		{
			int iLen = 0;
			if (!WritePrinter(printerHandle, data, data.Length, ref iLen))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}

	public void WriteLine(string text)
	{
		if (IsOpen())
		{
			WriteString(text);
			WriteNewLine();
		}
	}

	public void WriteBytesLine(byte[] data)
	{
		if (IsOpen())
		{
			WriteBytes(data);
			WriteNewLine();
		}
	}

	public void WriteUnescaped(string text)
	{
		if (IsOpen())
		{
			// Regex.Unescape turns escapes written in the text, such as a backslash followed by t,
			// into real control characters before encoding.
			WriteString(Regex.Unescape(text));
		}
	}

	public void WriteNewLine()
	{
		if (IsOpen())
		{
			int iLen = 0;
			if (!WritePrinter(printerHandle, newLine, 2, ref iLen))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}

	public void WriteFormFeed()
	{
		if (IsOpen())
		{
			int iLen = 0;
			if (!WritePrinter(printerHandle, formFeed, 1, ref iLen))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}

	public bool IsOpen()
	{
		return printerHandle != IntPtr.Zero;
	}

	public void SetOpen(bool open)
	{
		if (open)
		{
			StartDocument();
		}
		else
		{
			Close();
		}
	}

	public string GetPrinterName()
	{
		return printerName;
	}

	/// <summary>
	/// Explicit implementation, so it is reached through IDisposable or a using block; the
	/// finalizer still runs afterwards but finds the handle zero.
	/// </summary>
	void IDisposable.Dispose()
	{
		this.Close();
	}

	/// <summary>
	/// Level-1 document info passed to StartDocPrinter: document name, output file (left null here)
	/// and data type, in that order.
	/// </summary>
	private struct DocInfo
	{
		[MarshalAs(UnmanagedType.LPTStr)]
		public string DocName;

		[MarshalAs(UnmanagedType.LPTStr)]
		public string OutputFile;

		[MarshalAs(UnmanagedType.LPTStr)]
		public string DataType;
	}
}
