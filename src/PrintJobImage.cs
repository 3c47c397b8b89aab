/*
 * Public fields holding dimensions, raw bytes (initially empty) and images.
 */
using System.Drawing;

public sealed class PrintJobImage
{
	public int Width;

	public int Height;

	public byte[] Data = new byte[0];

	public Image Image;

	public Bitmap Thumbnail;

	public Bitmap Preview;
}
