/*
 * Computes a 64-bit key from this assembly's identity and two metadata tokens, and keeps it in a
 * KeyState that is read and written only under a lock on that state. ComputeKey returns 0 unless
 * its caller is in this assembly and CheckCallerFrame, reached through IsCallerTrusted, finds that
 * the frame three levels up belongs to a type in this assembly. The key mixes the public key
 * token, the assembly name as UTF-16 bytes and the interleaved bytes of two tokens. A
 * shift-add-xor hash folds them, and a constant is then XORed in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class IntegrityKey
{
	private static KeyState state = new KeyState();

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static long ComputeKey()
	{
		// GetCallingAssembly depends on real stack frames, which is why this method and the two
		// checks it calls are marked NoInlining.
		if (Assembly.GetCallingAssembly() != typeof(IntegrityKey).Assembly || !IsCallerTrusted())
		{
			return 0;
		}
		lock (state)
		{
			long key = state.GetKey();
			// Zero stands for not yet computed. A key that came out as zero would be computed
			// again on every call.
			if (key == 0)
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				List<byte> bytes = new List<byte>();
				AssemblyName name;
				try
				{
					name = assembly.GetName();
				}
				catch
				{
					// If GetName throws, the name fields are parsed from FullName instead.
					name = new AssemblyName(assembly.FullName);
				}
				byte[] publicKeyToken = name.GetPublicKeyToken();
				// An empty token is treated the same as no token, so neither adds any bytes.
				if (publicKeyToken != null && publicKeyToken.Length == 0)
				{
					publicKeyToken = null;
				}
				if (publicKeyToken != null)
				{
					bytes.AddRange(publicKeyToken);
				}
				bytes.AddRange(Encoding.Unicode.GetBytes(name.Name));
				int typeToken = GetToken(typeof(IntegrityKey));
				int probeToken = MetadataProbeA.GetProbeToken();
				// The bytes are taken one from each token in turn, in byte order 0, 3, 1, 2 of
				// each int.
				bytes.Add(unchecked((byte)typeToken));
				bytes.Add((byte)probeToken);
				bytes.Add((byte)((uint)typeToken >> 24));
				bytes.Add((byte)((uint)probeToken >> 24));
				bytes.Add((byte)((uint)typeToken >> 8));
				bytes.Add((byte)((uint)probeToken >> 8));
				bytes.Add((byte)((uint)typeToken >> 16));
				bytes.Add((byte)((uint)probeToken >> 16));
				int count = bytes.Count;
				ulong hash = 0;
				int i = 0;
				for (; i != count; i++)
				{
					hash += bytes[i];
					hash += hash << 20;
					hash ^= hash >> 12;
					// Each input byte is cleared right after it is mixed in, so the list holds
					// only zeros when the loop ends.
					bytes[i] = 0;
				}
				// A final mixing pass runs once over the whole hash after the loop.
				hash += hash << 6;
				hash ^= hash >> 22;
				hash += hash << 30;
				key = unchecked((long)hash);
				key = key ^ 7947961794793249457;
				state.SetKey(key);
			}
			return key;
		}
	}


	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsCallerTrusted()
	{
		if (!CheckCallerFrame())
		{
			return false;
		}
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool CheckCallerFrame()
	{
		StackTrace trace = new StackTrace();
		// Frame 0 is this method, frame 1 is IsCallerTrusted and frame 2 is ComputeKey, so frame 3
		// is the code that called ComputeKey. A missing frame, a missing method, a
		// RuntimeMethodHandle frame or a type from another assembly makes the check fail.
		StackFrame frame = trace.GetFrame(3);
		MethodBase method = frame == null ? null : frame.GetMethod();
		Type declaringType = method == null ? null : method.DeclaringType;
		if (declaringType == typeof(System.RuntimeMethodHandle))
		{
			return false;
		}
		if (declaringType == null)
		{
			return false;
		}
		if (declaringType.Assembly != typeof(IntegrityKey).Assembly)
		{
			return false;
		}
		return true;
	}
	private static int GetToken(Type type)
	{
		return type.MetadataToken;
	}
	private sealed partial class KeyState
	{
		private int low;
		private int high;

		/// <summary>
		/// Holds the key in two ints, low and high, and starts it at 0, which ComputeKey reads as
		/// not yet computed.
		/// </summary>
		internal KeyState()
		{
			SetKey(0L);
		}
	}
	private sealed class TokenCalculator
	{
		public TokenCalculator()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int ComputeToken()
		{
			// Combines the metadata tokens of TokenCalculator and of the probe classes with
			// TokenMath operations and with MetadataProbeE.CombineTokens.
			return TokenMath.Xor(GetToken(typeof(TokenCalculator)), TokenMath.Multiply(TokenMath.Add(GetToken(typeof(MetadataProbeE)), GetToken(typeof(MetadataProbeA))), TokenMath.Multiply(GetToken(typeof(MetadataProbeC)) ^ 1687257448, MetadataProbeE.CombineTokens())));
		}
	}
	private sealed partial class MetadataProbeA
	{
		public MetadataProbeA()
		{
		}
	}
	private sealed class MetadataProbeB
	{
		public MetadataProbeB()
		{
		}
	}
	private sealed class MetadataProbeC
	{
		public MetadataProbeC()
		{
		}
	}
	private sealed class MetadataProbeD
	{
		public MetadataProbeD()
		{
		}
	}
	private sealed partial class MetadataProbeE
	{
		public MetadataProbeE()
		{
		}
	}
}
