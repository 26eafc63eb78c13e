using System.IO;

/// <summary>
/// A stream whose Seek and SetLength hand on to Seek2 and SetLength2, with the origin as a number
/// (0 begin, 1 current, 2 end).
/// </summary>
internal abstract class Writer : Stream
{
	public override long Seek(long offset, SeekOrigin origin)
	{
		return Seek2(offset, (int)origin);
	}

	public override void SetLength(long value)
	{
		SetLength2(value);
	}

	public abstract long Seek2(long offset, int origin);

	public abstract void SetLength2(long length);
}
