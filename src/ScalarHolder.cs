/// <summary>
/// Record with a RecordNode, a string and a bool, each behind a plain getter and setter;
/// RecordFlags returns 1 for every instance.
/// </summary>
internal sealed class ScalarHolder : RecordBase
{
	private RecordNode kind;

	private string text;

	private bool flag;

	public ScalarHolder()
	{
	}

	public RecordNode GetKind()
	{
		return this.kind;
	}

	public void SetKind(RecordNode value)
	{
		this.kind = value;
	}

	public string GetText()
	{
		return this.text;
	}

	public void SetText(string value)
	{
		this.text = value;
	}

	public bool GetFlag()
	{
		return this.flag;
	}

	public void SetFlag(bool value)
	{
		this.flag = value;
	}

	public override byte RecordFlags()
	{
		return 1;
	}
}
