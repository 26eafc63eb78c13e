using System.IO;

/// <summary>
/// A stream whose Seek and SetLength hand on to SeekCore and SetLengthCore, with the origin as a number
/// (0 begin, 1 current, 2 end).
/// </summary>
internal abstract class Writer : Stream
{
	public override long Seek(long offset, SeekOrigin origin)
	{
		return SeekCore(offset, (int)origin);
	}

	public override void SetLength(long value)
	{
		SetLengthCore(value);
	}

	public abstract long SeekCore(long offset, int origin);

	public abstract void SetLengthCore(long length);
}
