/*
 * Checks the licensing crypto three ways: an envelope signed with a key other than the panel's is
 * refused with its error code, a backup encrypted under a new key decrypts to the same bytes and
 * its key can be wrapped for escrow, and a flipped bit in the encrypted output is refused rather
 * than decrypted.
 */
using System.Security.Cryptography;
using Lanverex.Licensing;

namespace Lanverex.Licensing.Tests;

public class CryptoTests
{
    [Fact]
    public void An_envelope_not_signed_by_the_panel_is_refused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = SignedEnvelope.Sign(new { Kind = "tunnel-pass" }, other);
        using var panel = TrustedKeys.SigningKey();

        var ex = Assert.Throws<LicenseException>(() => SignedEnvelope.Verify<object>(token, panel));
        Assert.Equal("license.signature", ex.Code);
    }

    [Fact]
    public async Task A_backup_decrypts_back_with_its_key_and_the_key_wraps_for_escrow()
    {
        // One mebibyte plus 100 bytes, so the input is longer than a mebibyte and does not end on
        // a mebibyte boundary.
        var data = RandomNumberGenerator.GetBytes((1 << 20) + 100);
        var key = BackupCrypto.NewKey();
        using var encrypted = new MemoryStream();
        await BackupCrypto.EncryptAsync(new MemoryStream(data), encrypted, key);
        using var clear = new MemoryStream();

        // A new stream over the written bytes is read from the start, since the position of the
        // written stream sits at its end.
        await BackupCrypto.DecryptAsync(new MemoryStream(encrypted.ToArray()), clear, key);

        Assert.Equal(data, clear.ToArray());
        Assert.NotEmpty(BackupCrypto.WrapKeyForEscrow(key));
    }

    [Fact]
    public async Task A_tampered_backup_chunk_is_refused()
    {
        var key = BackupCrypto.NewKey();
        using var encrypted = new MemoryStream();
        await BackupCrypto.EncryptAsync(new MemoryStream(new byte[1000]), encrypted, key);
        var bytes = encrypted.ToArray();
        // Flips the lowest bit of the final encrypted byte, which sits in the last chunk the
        // decryptor reads.
        bytes[^1] ^= 1;

        var ex = await Assert.ThrowsAsync<LicenseException>(() =>
            BackupCrypto.DecryptAsync(new MemoryStream(bytes), new MemoryStream(), key));
        Assert.Equal("backup.key", ex.Code);
    }
}
