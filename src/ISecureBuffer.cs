/// <summary>
/// A byte buffer whose contents are kept out of plain managed memory.
/// </summary>
internal interface ISecureBuffer
{
	int Length { get; }

	ISecureBuffer CreateNew();

	void GetByte(int index, out byte value);

	void SetByte(int index, ref byte value);

	void Clear();
}
