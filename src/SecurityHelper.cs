internal static class SecurityHelper
{
	/// <summary>
	/// Overwrites a plaintext character once it has been used.
	/// </summary>
	public static void bdn(ref char value)
	{
		value = '\0';
	}
}
