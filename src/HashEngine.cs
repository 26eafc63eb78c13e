using System;
using System.Security.Cryptography;

/// <summary>
/// HMAC-SHA1 over the framework's HMACSHA1: set the key, feed data, then finish into an output
/// buffer, which also starts the next hash.
/// </summary>
internal sealed class HashEngine
{
	private readonly HMACSHA1 hmac = new HMACSHA1();

	public int GetHashSize()
	{
		return hmac.HashSize / 8;
	}

	public void SetKey(byte[] key)
	{
		hmac.Key = key;
	}

	public void Update(byte[] data, int offset, int count)
	{
		hmac.TransformBlock(data, offset, count, null, 0);
	}

	public void Finish(byte[] output, int offset)
	{
		hmac.TransformFinalBlock(new byte[0], 0, 0);
		Buffer.BlockCopy(hmac.Hash, 0, output, offset, GetHashSize());
		hmac.Initialize();
	}
}
