/*
 * The game's key exchange for the encrypted sub-protocol: ECDH on P-384 with public keys as base64
 * DER SubjectPublicKeyInfo, a random 16-byte salt in base64, the key SHA-256(salt + shared
 * secret), and AES-256 in CFB8 with the key's first 16 bytes as IV. Each direction keeps its own
 * running cipher, so every byte sent or received moves that direction's state on.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace CompanionApp
{
    public class Encryption
    {
        private AsymmetricCipherKeyPair mKeyPair;
        private CfbBlockCipher mEncrypt;
        private CfbBlockCipher mDecrypt;

        public bool Enabled { get; private set; }

        public void Disable()
        {
            Enabled = false;
            mEncrypt = mDecrypt = null;
        }

        /// <summary>
        /// Makes a fresh key pair and salt for one exchange.
        /// </summary>
        public void BeginDHExchange(out string publicKey, out string salt)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP384r1, new SecureRandom()));
            mKeyPair = generator.GenerateKeyPair();
            publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(mKeyPair.Public).GetDerEncoded());

            byte[] saltBytes = new byte[16];
            new SecureRandom().NextBytes(saltBytes);
            salt = Convert.ToBase64String(saltBytes);
        }

        /// <summary>
        /// Derives the key from the game's public key and the salt sent with ours, and turns
        /// encryption on. A key or salt that cannot be read, or no exchange begun, gives false.
        /// </summary>
        public bool CompleteDHExchange(string publicKey, string salt)
        {
            try
            {
                var peerKey = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
                var agreement = new ECDHBasicAgreement();
                agreement.Init(mKeyPair.Private);
                byte[] secret = BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(), agreement.CalculateAgreement(peerKey));

                byte[] key;
                using (SHA256 sha = SHA256.Create())
                {
                    key = sha.ComputeHash(Convert.FromBase64String(salt).Concat(secret).ToArray());
                }
                byte[] iv = key.Take(16).ToArray();

                mEncrypt = CreateCipher(true, key, iv);
                mDecrypt = CreateCipher(false, key, iv);
                Enabled = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] Encrypt(string message)
        {
            return Process(mEncrypt, Encoding.UTF8.GetBytes(message));
        }

        public string Decrypt(byte[] message)
        {
            return Encoding.UTF8.GetString(Process(mDecrypt, message));
        }

        private static CfbBlockCipher CreateCipher(bool forEncryption, byte[] key, byte[] iv)
        {
            var cipher = new CfbBlockCipher(new AesEngine(), 8);
            cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(key), iv));
            return cipher;
        }

        private static byte[] Process(CfbBlockCipher cipher, byte[] input)
        {
            byte[] output = new byte[input.Length];
            lock (cipher)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    cipher.ProcessBlock(input, i, output, i);
                }
            }
            return output;
        }
    }
}
