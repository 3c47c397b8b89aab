using System.Drawing;

public sealed class PrintJobImage
{
	public int FirstValue;

	public int SecondValue;

	public byte[] Data = new byte[0];

	public Image Image;

	public Bitmap Thumbnail;

	public Bitmap Preview;
}
