/*
 * Derives key bytes in the PBKDF2 way. Each output block starts as the keyed hash of the salt
 * followed by a 4-byte big-endian block number. Each further iteration hashes the previous result
 * and XORs it into the block. Password and salt are copied at construction. Every GetBytes call
 * starts again at block 1, so calls with the same count return the same bytes, and Reset is not
 * supported.
 */
using System;
using System.Security.Cryptography;

internal sealed class PasswordDeriver : DeriveBytes
{
	private byte[] password;
	private byte[] salt;
	private int iterations;

	private readonly byte[] block;

	private readonly HashEngine hash = new HashEngine();
	public PasswordDeriver(byte[] passwordBytes, byte[] saltBytes, int iterationCount)
	{
		if (passwordBytes == null)
		{
			throw new ArgumentNullException(ResourceStrings.bet(120000677));
		}
		if (saltBytes == null)
		{
			throw new ArgumentNullException(ResourceStrings.bet(120000592));
		}
		if (iterationCount < 1)
		{
			throw new ArgumentException(ResourceStrings.bet(120000607));
		}
		password = (byte[])passwordBytes.Clone();
		salt = (byte[])saltBytes.Clone();
		iterations = iterationCount;
		// Sized to one hash output. It holds each round's result, and the rounds are XORed into
		// output.
		block = new byte[hash.GetHashSize()];
	}
	private void ComputeBlock(
	byte[] saltBytes,
	int iterationCount,
	byte[] counter,
	byte[] output,
	int offset)
	{
		if (saltBytes != null)
		{
			hash.Update(saltBytes, 0, saltBytes.Length);
		}
		hash.Update(counter, 0, counter.Length);
		hash.Finish(block, 0);
		Buffer.BlockCopy(block, 0, output, offset, block.Length);
		// Round 1 has already been copied into output, so iterationCount 1 gives just that round.
		for (int i = 1; i < iterationCount; i++)
		{
			hash.Update(block, 0, block.Length);
			hash.Finish(block, 0);
			for (int j = 0; j < block.Length; j++)
			{
				output[offset + j] ^= block[j];
			}
		}
	}
	public override byte[] GetBytes(int count)
	{
		byte[] result;
		int blockSize = hash.GetHashSize();
		int offset, blockIndex, j;
		// Rounds up to whole blocks: with a 32-byte hash, a count of 40 gives 2 blocks, 64 bytes,
		// trimmed to 40 below.
		int blockCount = (count + blockSize - 1) / blockSize;
		byte[] counter = new byte[4];
		result = new byte[blockCount * blockSize];
		offset = 0;
		// The password is the hash key for every block, and each block's rounds go through that
		// same HashEngine.
		hash.SetKey(password);
		for (blockIndex = 1; blockIndex <= blockCount; blockIndex++)
		{
			// Adds one to the counter as a big-endian number and carries into the next higher byte
			// when a byte wraps to 0. The first block therefore uses 00 00 00 01.
			for (j = 3; j >= 0; j--)
			{
				unchecked
				{
					if (++counter[j] != 0)
					{
						break;
					}
				}
			}
			ComputeBlock(salt, iterations, counter, result, offset);
			offset += blockSize;
		}
		if (count < result.Length)
		{
			byte[] trimmed = new byte[count];
			Buffer.BlockCopy(result, 0, trimmed, 0, count);
			result = trimmed;
		}
		return result;
	}
	public override void Reset()
	{
		throw new NotSupportedException();
	}
}
