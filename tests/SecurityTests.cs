/*
 * Tests check three program types: PasswordDeriver must match the framework's key derivation and
 * reject bad arguments, SecureText must grow and zero-fill as bytes are set, and XorStream must
 * mask what it stores yet return the original bytes on read.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class SecurityTests
{
    [Fact]
    public void DerivesTheSameKeyAsTheFramework()
    {
        byte[] password = Encoding.UTF8.GetBytes("secret"), salt = Encoding.UTF8.GetBytes("salt-salt");
        var deriver = new PasswordDeriver(password, salt, 1000);
        // The framework's derivation is the reference; 50 bytes spans three 20-byte HMAC-SHA1
        // blocks, so the last block is cut short.
        byte[] expected = new Rfc2898DeriveBytes(password, salt, 1000).GetBytes(50);
        Assert.Equal(expected, deriver.GetBytes(50));
        // Every call starts again at the first block.
        Assert.Equal(expected, deriver.GetBytes(50));
        Assert.Throws<ArgumentNullException>(() => new PasswordDeriver(null, salt, 1));
        Assert.Throws<ArgumentNullException>(() => new PasswordDeriver(password, null, 1));
        Assert.Throws<ArgumentException>(() => new PasswordDeriver(password, salt, 0));
        Assert.Throws<NotSupportedException>(() => deriver.Reset());
    }

    [Fact]
    public void KeepsBytesInASecureString()
    {
        var text = new SecureText();
        byte value = 200;
        // Setting index 2 on an empty text stretches it to three bytes, and index 1, never set,
        // must read back as zero.
        text.SetByte(2, ref value);
        value = 7;
        text.SetByte(0, ref value);
        Assert.Equal(3, text.Length);
        text.GetByte(0, out byte read);
        Assert.Equal(7, read);
        text.GetByte(1, out read);
        Assert.Equal(0, read);
        text.GetByte(2, out read);
        Assert.Equal(200, read);
        Assert.Throws<ArgumentOutOfRangeException>(() => text.GetByte(3, out read));
        Assert.Equal(0, text.CreateNew().Length);
        text.Clear();
        Assert.Equal(0, text.Length);
        text.Dispose();
        Assert.Throws<NullReferenceException>(() => text.Length);
    }

    [Fact]
    public void MasksBytesByTheirPosition()
    {
        var storage = new MemoryStream();
        var stream = new XorStream(storage, 0);
        byte[] data = { 0, 0, 0, 10, 20 };
        stream.Write(data, 0, 5);
        Assert.Equal(0x4F, storage.ToArray()[2]);
        Assert.NotEqual(data, storage.ToArray());
        // Reading from position 1 must still unmask correctly, so the mask depends on each byte's
        // stream position, not on where a read starts.
        Assert.Equal(1, stream.Seek(1, SeekOrigin.Begin));
        var back = new byte[4];
        Assert.Equal(4, stream.Read(back, 0, 4));
        Assert.Equal(new byte[] { 0, 0, 10, 20 }, back);
        // SetLength passes through to the underlying storage.
        stream.SetLength(2);
        Assert.Equal(2, storage.Length);
    }
}
