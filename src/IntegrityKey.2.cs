internal static partial class IntegrityKey
{
	private sealed partial class KeyState
	{
		/// <summary>
		/// The key, kept as its low (zg) and high (zh) halves.
		/// </summary>
		internal long zi()
		{
			return ((long)zh << 32) | (uint)zg;
		}

		internal void zi(long value)
		{
			zg = unchecked((int)value);
			zh = (int)(value >> 32);
		}
	}

	private sealed partial class MetadataProbeA
	{
		internal static int zn()
		{
			return TokenCalculator.ComputeToken();
		}
	}

	private sealed partial class MetadataProbeE
	{
		internal static int zr()
		{
			return GetToken(typeof(MetadataProbeB)) ^ GetToken(typeof(MetadataProbeD));
		}
	}

	/// <summary>
	/// Combines metadata tokens; all arithmetic wraps.
	/// </summary>
	private static class bw
	{
		internal static int zk(int left, int right)
		{
			return left ^ right;
		}

		internal static int zl(int left, int right)
		{
			return unchecked(left + right);
		}

		internal static int zm(int left, int right)
		{
			return unchecked(left * right);
		}
	}
}
