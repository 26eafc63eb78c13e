internal static class ArrayComparer
{
	/// <summary>
	/// True when both index vectors are null, or have the same length and the same entries.
	/// </summary>
	public static bool AreEqual(int[] left, int[] right)
	{
		if (left == right)
		{
			return true;
		}
		if (left == null || right == null || left.Length != right.Length)
		{
			return false;
		}
		for (int i = 0; i < left.Length; i++)
		{
			if (left[i] != right[i])
			{
				return false;
			}
		}
		return true;
	}
}
