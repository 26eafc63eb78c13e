/*
 * Stores a byte sequence inside a SecureString, one character per byte, each shifted up by one
 * through Encode and Decode. GetByte copies the secret into unmanaged memory, reads one UTF-16
 * unit and zero-frees the copy. SetByte overwrites in place or grows the string, padding any gap
 * with encoded zeros.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal sealed class SecureText : ISecureBuffer, IDisposable
{
    private SecureString secret = new SecureString();

    public SecureText()
    {
    }

    public int Length
    {
        get { return secret.Length; }
    }

    public ISecureBuffer CreateNew()
    {
        return new SecureText();
    }

    public void GetByte(int index, out byte value)
    {
        // Valid indexes are 0 to Length - 1. Anything else throws before any unmanaged copy is
        // made.
        if (index < 0 || index >= Length)
        {
            throw new ArgumentOutOfRangeException();
        }
        var pointer = IntPtr.Zero;
        var character = '\u0000';
        try
        {
            pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
            // Each character takes two bytes in the unmanaged Unicode copy, so index 3 is read at
            // byte offset 6.
            character = (char)Marshal.ReadInt16(pointer, index * 2);
            value = Decode(character, index);
        }
        finally
        {
            // Runs even if decoding throws, clearing the local character and zero-freeing the
            // unmanaged copy.
            SecurityHelper.Wipe(ref character);
            if (pointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    /// <summary>
    /// Writing past the end appends encoded zeros up to the index, then the value. For example,
    /// with Length 2, SetByte(5, v) appends encoded 0 at positions 2, 3 and 4, then encoded v at 5,
    /// giving Length 6.
    /// </summary>
    public void SetByte(int index, ref byte value)
    {
        var length = secret.Length;
        for (;;)
        {
            if (length > index)
            {
                secret.SetAt(index, Encode(value, index));
            }
            else
            {
                if (length == index)
                {
                    secret.AppendChar(Encode(value, length));
                }
                else
                {
                    secret.AppendChar(Encode(0, length));
                    length++;
                    continue;
                }
            }
            break;
        }
    }

    /// <summary>
    /// Adds one, so byte 0 is stored as char 1 and byte 255 as char 256. Decode subtracts the same
    /// one.
    /// </summary>
    private static char Encode(byte value, int index)
    {
        return (char)(value + 1);
    }

    private static byte Decode(char value, int index)
    {
        return (byte)(value - 1);
    }

    public void Clear()
    {
        secret.Clear();
    }

    public void Dispose()
    {
        // After this, secret is null, so any further member call throws NullReferenceException.
        secret.Dispose();
        secret = null;
    }
}
