using System.Security.Cryptography;

namespace SynoFen.Core;

/// <summary>
/// ECDSA signatures and file hashes.
/// </summary>
public static class Signing
{
  /// <summary>
  /// Whether <paramref name="signatureBase64"/> is an ECDSA (SHA-256) signature of
  /// <paramref name="data"/> by the key whose <i>public</i> half is <paramref name="publicKeyPem"/>.
  /// </summary>
  public static bool Verify(byte[] data, string signatureBase64, string publicKeyPem)
  {
    // A blank key gives false before any parsing.
    if (string.IsNullOrWhiteSpace(publicKeyPem)) return false;
    try
    {
      using var ecdsa = ECDsa.Create();
      // The curve comes from the key itself; ECDsa.Create makes no curve choice here.
      ecdsa.ImportFromPem(publicKeyPem.AsSpan());
      return ecdsa.VerifyData(
        data,
        Convert.FromBase64String(signatureBase64.Trim()),
        HashAlgorithmName.SHA256);
    }
    catch (Exception ex) when (
      ex is FormatException or CryptographicException or ArgumentException)
    {
      return false; // A malformed signature or key is one that does not verify.
    }
  }

  /// <summary>Signs data with a private key, returning the signature as Base64.</summary>
  public static string Sign(byte[] data, string privateKeyPem)
  {
    using var ecdsa = ECDsa.Create();
    // Unlike Verify, a bad key or PEM throws here instead of returning a result.
    ecdsa.ImportFromPem(privateKeyPem.AsSpan());
    return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
  }

  /// <summary>A fresh P-256 key pair, as PEM.</summary>
  public static (string PrivatePem, string PublicPem) NewKeyPair()
  {
    using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
  }

  /// <summary>
  /// The lower-case hex SHA-256 of a file.
  /// </summary>
  public static string Sha256Hex(string file)
  {
    using var stream = File.OpenRead(file);
    // Convert.ToHexString writes capitals; lowering them matches the ignore-case comparison used
    // in Integrity.
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
  }
}
