/// <summary>
/// Mutable holder for a signed X and Y origin and an unsigned X extent, Y extent, pitch and flags.
/// Each field has a plain getter and setter; nothing is validated or kept consistent, so zero
/// extents or any flag bits are stored as given.
/// </summary>
internal sealed class Geometry
{
	private int originX;

	private int originY;

	private uint extentX;

	private uint extentY;

	private uint pitch;

	private uint flags;

	public Geometry()
	{
	}

	public int GetOriginX()
	{
		return this.originX;
	}

	public void SetOriginX(int value)
	{
		this.originX = value;
	}

	public int GetOriginY()
	{
		return this.originY;
	}

	public void SetOriginY(int value)
	{
		this.originY = value;
	}

	public uint GetExtentX()
	{
		return this.extentX;
	}

	public void SetExtentX(uint value)
	{
		this.extentX = value;
	}

	public uint GetExtentY()
	{
		return this.extentY;
	}

	public void SetExtentY(uint value)
	{
		this.extentY = value;
	}

	public uint GetPitch()
	{
		return this.pitch;
	}

	public void SetPitch(uint value)
	{
		this.pitch = value;
	}

	public uint GetFlags()
	{
		return this.flags;
	}

	public void SetFlags(uint value)
	{
		this.flags = value;
	}
}
