internal static class SecurityHelper
{
	/// <summary>
	/// Overwrites a plaintext character once it has been used.
	/// </summary>
	public static void Wipe(ref char value)
	{
		value = '\0';
	}
}
