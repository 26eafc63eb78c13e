using System;

/// <summary>
/// What the interpreter knows of the code it runs: the type that code is declared in.
/// </summary>
internal sealed class ExecutionState
{
	private readonly Type declaringType;

	public ExecutionState(Type declaringType)
	{
		this.declaringType = declaringType;
	}

	public Type GetDeclaringType()
	{
		return declaringType;
	}
}

internal struct MethodFlags
{
	private readonly byte value;

	public MethodFlags(byte value)
	{
		this.value = value;
	}

	public byte GetValue()
	{
		return value;
	}
}

internal sealed class Session
{
}

/// <summary>
/// The stream the interpreter reads its code from.
/// </summary>
internal abstract class Source : System.IO.Stream
{
}
