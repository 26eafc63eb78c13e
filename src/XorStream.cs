/*
 * Wraps a stream and XORs each byte with a mask made from the key and the byte's position in the
 * base stream, on write and on read. Writing and then reading back at the same positions with the
 * same seed gives the original bytes. Lengths, seeking, flushing and capability checks pass
 * straight to the base stream.
 */
using System.IO;

internal sealed class XorStream : Writer
{
	private readonly int key;
	private readonly Stream baseStream;
	public XorStream(Stream stream, int seed)
	{
		baseStream = stream;
		// The seed is combined with a constant once, and only the result is kept.
		key = seed ^ unchecked((int)0xDEADDE4D);
	}

	public Stream GetBaseStream()
	{
		return baseStream;
	}
	public override bool CanRead
	{
		get
		{
			return GetBaseStream().CanRead;
		}
	}
	public override bool CanSeek
	{
		get
		{
			return GetBaseStream().CanSeek;
		}
	}
	public override bool CanWrite
	{
		get
		{
			return GetBaseStream().CanWrite;
		}
	}
	public override void Flush()
	{
		GetBaseStream().Flush();
	}
	public override long Length
	{
		get
		{
			return GetBaseStream().Length;
		}
	}
	public override long Position
	{
		get
		{
			return GetBaseStream().Position;
		}
		set
		{
			GetBaseStream().Position = value;
		}
	}
	private byte XorByte(byte value, uint position)
	{
		// Only the low 8 bits survive the cast, so the mask is the key's low byte XOR the
		// position's low byte, and it repeats every 256 positions. For example, a key low byte of
		// 0x10 at position 0x105 gives a mask of 0x15.
		byte mask = (byte)(key ^ (int)position);
		return (byte)(value ^ mask);
	}
	public override void Write(byte[] buffer, int offset, int count)
	{
		// Position is read before the write, so the masks match the offsets where the bytes land.
		// The buffer passed in is left as it was.
		uint start = (uint)Position;
		byte[] encoded = new byte[count];
		for (uint i = 0; i < count; i++)
		{
			encoded[i] = XorByte(buffer[i + offset], start + i);
		}
		GetBaseStream().Write(encoded, 0, count);
	}
	public override int Read(byte[] buffer, int offset, int count)
	{
		uint position = (uint)Position;
		// Only the bytes actually read are decoded, with positions counted from where the read
		// began.
		int read = GetBaseStream().Read(buffer, offset, count);
		for (int end = offset + read, i = offset; i < end; i++)
		{
			buffer[i] = XorByte(buffer[i], position++);
		}
		return read;
	}
	public override long SeekCore(long offset, int origin)
	{
		SeekOrigin seekOrigin;
		// Origin 0 maps to Begin, 1 to Current and 2 to End, and any other value throws
		// ArgumentException.
		switch (origin)
		{
			case 0:
				seekOrigin = SeekOrigin.Begin;
				break;
			case 1:
				seekOrigin = SeekOrigin.Current;
				break;
			case 2:
				seekOrigin = SeekOrigin.End;
				break;
			default:
				throw new System.ArgumentException();
		}
		return GetBaseStream().Seek(offset, seekOrigin);
	}
	public override void SetLengthCore(long length)
	{
		GetBaseStream().SetLength(length);
	}
}
