internal static partial class IntegrityKey
{
	private sealed partial class KeyState
	{
		/// <summary>
		/// The key, kept as its low and high halves.
		/// </summary>
		internal long GetKey()
		{
			// Example: high 1 and low -1 give 0x1FFFFFFFF. The uint cast keeps a negative low half
			// from sign-extending over the high 32 bits.
			return ((long)high << 32) | (uint)low;
		}

		internal void SetKey(long value)
		{
			// The unchecked cast keeps the low 32 bits, and the shift below keeps the high 32, so
			// GetKey rebuilds exactly the value given here.
			low = unchecked((int)value);
			high = (int)(value >> 32);
		}
	}

	private sealed partial class MetadataProbeA
	{
		internal static int GetProbeToken()
		{
			return TokenCalculator.ComputeToken();
		}
	}

	private sealed partial class MetadataProbeE
	{
		internal static int CombineTokens()
		{
			return GetToken(typeof(MetadataProbeB)) ^ GetToken(typeof(MetadataProbeD));
		}
	}

	/// <summary>
	/// Combines metadata tokens; all arithmetic wraps.
	/// </summary>
	private static class TokenMath
	{
		internal static int Xor(int left, int right)
		{
			return left ^ right;
		}

		internal static int Add(int left, int right)
		{
			return unchecked(left + right);
		}

		internal static int Multiply(int left, int right)
		{
			return unchecked(left * right);
		}
	}
}
