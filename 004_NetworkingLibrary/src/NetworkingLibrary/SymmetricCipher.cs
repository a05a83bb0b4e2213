/*
 * Encrypts and decrypts byte arrays with a Rijndael key and IV that are either generated or
 * supplied as Base64. Both constructors set the key and vector first and then call PostConstruct,
 * which builds the encryptor and decryptor transforms that Encrypt and Decrypt reuse. RenewVector
 * and UpdateVector replace the vector and rebuild both transforms. Key and Vector return the
 * current bytes as Base64.
 */
# nullable enable 

namespace RalraDor.Network.CommonLibrary
{
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

public class SymmetricCipher
{
    private RijndaelManaged? _rijndaelManagedInstance;
    private byte[]? _key;
    private byte[]? _vector;
    /// <summary>
    /// The setter decodes Base64 into _key, and a malformed string throws FormatException before
    /// any transform is built.
    /// </summary>
    public string Key {
        get => Convert.ToBase64String(_key); 
        private set => _key = Convert.FromBase64String(value);
    }

    
    public string Vector {
        get => Convert.ToBase64String(_vector); 
        private set => _vector = Convert.FromBase64String(value);
    }


    public SymmetricCipher() {

        _rijndaelManagedInstance = new RijndaelManaged();
        _rijndaelManagedInstance.GenerateKey();
        _key = _rijndaelManagedInstance.Key;
        
        _rijndaelManagedInstance.GenerateIV();
        _vector = _rijndaelManagedInstance.IV;

        PostConstruct();

    }

    public SymmetricCipher(string key, string vector)
    {
        _rijndaelManagedInstance = new RijndaelManaged();
        Key = key;
        Vector = vector;

        PostConstruct();
    }

    private ICryptoTransform? _encryptorTransform;
    private UTF8Encoding? _utfEncoder;
    private ICryptoTransform? _decryptorTransform;
    private UTF8Encoding? _utfDecoder;

    /// <summary>
    /// The transforms capture the key and vector when they are created, so this must run after both
    /// are set. Any later change to the vector needs new transforms.
    /// </summary>
    private void PostConstruct()
    {
        _encryptorTransform = _rijndaelManagedInstance.CreateEncryptor(_key, _vector);
        _decryptorTransform = _rijndaelManagedInstance.CreateDecryptor(_key, _vector);
        _utfEncoder = new UTF8Encoding();
        _utfDecoder = new UTF8Encoding();
    }


    /// <summary>
    /// The key stays the same and only the IV is regenerated. The new IV is returned as Base64.
    /// </summary>
    public string RenewVector()
    {
        _rijndaelManagedInstance.GenerateIV();
        _vector = _rijndaelManagedInstance.IV;
        _encryptorTransform = _rijndaelManagedInstance.CreateEncryptor(_key, _vector);
        _decryptorTransform = _rijndaelManagedInstance.CreateDecryptor(_key, _vector);

        return Vector;
    }

    public void UpdateVector(string? newVector)
    {
        // A null or malformed string throws here, which leaves the old vector and the old
        // transforms in place.
        Vector = newVector;
        _encryptorTransform = _rijndaelManagedInstance.CreateEncryptor(_key, _vector);
        _decryptorTransform = _rijndaelManagedInstance.CreateDecryptor(_key, _vector);
    }


    public byte[] Encrypt(byte[] clearBytes)
    {
        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, _encryptorTransform, CryptoStreamMode.Write);
        try
        {
            cryptoStream.Write(clearBytes, 0, clearBytes.Length);
            // This writes the padded last block. With the default 16-byte block and PKCS7 padding,
            // 20 input bytes give 32 output bytes, and 16 input bytes also give 32.
            cryptoStream.FlushFinalBlock();
            
            // Writing left the position at the end of the stream, so it is rewound before reading.
            memoryStream.Position = 0;

            byte[] encryptedBytes = new byte[memoryStream.Length];
            memoryStream.Read(encryptedBytes, 0, encryptedBytes.Length);
            
            
            return encryptedBytes;
        }
        catch (Exception ex)
        {
            Logger.Error("Exception in encryption: {0}\n{1}", ex.Message, ex.StackTrace);
            throw; 
        }
        finally
        {
            cryptoStream.Close();
            memoryStream.Close();
        }
    }




    public byte[] Decrypt(byte[] EncryptedValue)
    {
        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, _decryptorTransform, CryptoStreamMode.Write);
        try
        {
            cryptoStream.Write(EncryptedValue, 0, EncryptedValue.Length);
            // This checks and strips the padding. Input whose length is not a multiple of the
            // block size throws CryptographicException, and unlike Encrypt nothing is logged.
            cryptoStream.FlushFinalBlock();
            
            memoryStream.Position = 0;
            
            byte[] plainBytes = new byte[memoryStream.Length];
            memoryStream.Read(plainBytes, 0, plainBytes.Length);
            
            memoryStream.Close();
            
            return plainBytes;
        }
        
        finally
        {
            cryptoStream.Close();
            memoryStream.Close();
        }
    }

    
}

}
