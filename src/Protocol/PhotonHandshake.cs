/*
 * Implements a Diffie-Hellman key agreement and AES payload encryption for the handshake.
 * PhotonDiffieHellman creates a random secret and a fixed-length public key. DeriveSharedKeyHash
 * combines that secret with the peer's key into a SHA-256 hash, and that 32-byte hash is exactly
 * the key length PhotonPayloadCrypto requires for AES-256-CBC. The two records carry a decoded
 * operation request and a custom-typed value.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace SwissRealtimeServer.Protocol;
internal sealed class PhotonDiffieHellman:IDisposable
{
    private static readonly byte[] PrimeBytes=Convert.FromHexString("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A63A3620FFFFFFFFFFFFFFFF");
    /// <summary>
    /// The prime is parsed as unsigned big-endian so its leading FF bytes do not make it negative.
    /// </summary>
    private static readonly BigInteger Prime=new(PrimeBytes,isUnsigned:true,isBigEndian:true);
    private static readonly BigInteger Generator=new(22);
    private BigInteger _secret; private bool _disposed;
    public byte[] PublicKey{get;}
    public byte[]? SharedKeyHash{get;private set;}
    /// <summary>
    /// The 20-byte random secret is forced to at least 2, and the public key is left-padded to the
    /// prime's length so it always has the same size on the wire.
    /// </summary>
    public PhotonDiffieHellman(){Span<byte> secretBytes=stackalloc byte[20];RandomNumberGenerator.Fill(secretBytes);_secret=new BigInteger(secretBytes,isUnsigned:true,isBigEndian:true);if(_secret<2)_secret+=2;var publicKey=BigInteger.ModPow(Generator,_secret,Prime);PublicKey=ToFixedUnsignedBigEndian(publicKey,PrimeBytes.Length);}    public byte[] DeriveSharedKeyHash(ReadOnlySpan<byte> otherPartyPublicKey)
    {
        ThrowIfDisposed(); if(otherPartyPublicKey.IsEmpty||otherPartyPublicKey.Length>PrimeBytes.Length) throw new ArgumentException($"Photon DH public key must contain 1..{PrimeBytes.Length} bytes, got {otherPartyPublicKey.Length}.",nameof(otherPartyPublicKey));
        // Left-pads a shorter peer key with zeros, so a key whose leading zero bytes were dropped
        // still parses to the same number.
        Span<byte> padded=stackalloc byte[PrimeBytes.Length]; padded.Clear(); otherPartyPublicKey.CopyTo(padded[(PrimeBytes.Length-otherPartyPublicKey.Length)..]);
        // Rejects 0, 1, p-1 and anything at or above p, since these give a trivial or out-of-range
        // shared secret.
        var publicKey=new BigInteger(padded,isUnsigned:true,isBigEndian:true); if(publicKey<=BigInteger.One||publicKey>=Prime-BigInteger.One) throw new CryptographicException("Remote DH public key is outside the valid range.");
        // The shared secret is hashed in its minimal big-endian form, not padded to the prime's
        // length, so leading zero bytes shorten the hash input.
        var sharedSecret=BigInteger.ModPow(publicKey,_secret,Prime); var encoded=sharedSecret.ToByteArray(isUnsigned:true,isBigEndian:true);
        // The raw secret bytes are wiped after hashing, and a copy is returned so callers cannot
        // alter the stored hash that Dispose later zeroes.
        SharedKeyHash=SHA256.HashData(encoded); CryptographicOperations.ZeroMemory(encoded); return SharedKeyHash.ToArray();
    }
    /// <summary>
    /// The value is right-aligned behind zeros: one two bytes shorter than size lands at offset 2.
    /// The unpadded temporary is wiped.
    /// </summary>
    private static byte[] ToFixedUnsignedBigEndian(BigInteger value,int size){var bytes=value.ToByteArray(isUnsigned:true,isBigEndian:true);if(bytes.Length>size)throw new CryptographicException($"BigInteger does not fit into {size} bytes.");if(bytes.Length==size)return bytes;var result=new byte[size];Buffer.BlockCopy(bytes,0,result,size-bytes.Length,bytes.Length);CryptographicOperations.ZeroMemory(bytes);return result;}
    /// <summary>
    /// Dispose runs only once and zeroes the stored hash in place; copies already returned by
    /// DeriveSharedKeyHash are not affected.
    /// </summary>
    private void ThrowIfDisposed(){ObjectDisposedException.ThrowIf(_disposed,this);}    public void Dispose(){if(_disposed)return;_disposed=true;_secret=BigInteger.Zero;if(SharedKeyHash is{})CryptographicOperations.ZeroMemory(SharedKeyHash);}
}
internal static class PhotonPayloadCrypto
{
    private static readonly byte[] ZeroIv=new byte[16];
    /// <summary>
    /// Decrypt checks the key and block-aligned length first and uses the same fixed IV as Encrypt,
    /// so both sides must agree on it; bad padding throws from TransformFinalBlock.
    /// </summary>
    public static byte[] Decrypt(ReadOnlySpan<byte> ciphertext,ReadOnlySpan<byte> key){ Validate(ciphertext,key); using var aes=Aes.Create(); aes.KeySize=256;aes.BlockSize=128;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.Key=key.ToArray();aes.IV=ZeroIv;using var d=aes.CreateDecryptor();var input=ciphertext.ToArray();try{return d.TransformFinalBlock(input,0,input.Length);}finally{CryptographicOperations.ZeroMemory(input);} }
    /// <summary>
    /// Encrypt checks only the key length; PKCS7 always adds 1 to 16 bytes, so 20 plaintext bytes
    /// become 32 and 16 bytes also become 32.
    /// </summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext,ReadOnlySpan<byte> key){ if(key.Length!=32)throw new CryptographicException($"Photon payload key must be 32 bytes, got {key.Length}."); using var aes=Aes.Create(); aes.KeySize=256;aes.BlockSize=128;aes.Mode=CipherMode.CBC;aes.Padding=PaddingMode.PKCS7;aes.Key=key.ToArray();aes.IV=ZeroIv;using var e=aes.CreateEncryptor();var input=plaintext.ToArray();try{return e.TransformFinalBlock(input,0,input.Length);}finally{CryptographicOperations.ZeroMemory(input);} }
    private static void Validate(ReadOnlySpan<byte> ciphertext,ReadOnlySpan<byte> key){ if(key.Length!=32)throw new CryptographicException($"Photon payload key must be 32 bytes, got {key.Length}."); if(ciphertext.Length==0||ciphertext.Length%16!=0)throw new CryptographicException($"Photon encrypted payload length must be a positive multiple of 16, got {ciphertext.Length}."); }
}
internal sealed record PhotonOperationRequest(byte OperationCode,Dictionary<byte,object> Parameters);
internal sealed record PhotonCustomType(byte Code,byte[] Data);
