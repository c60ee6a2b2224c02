// Stand-in for Lextm.SharpSnmpLib, written from its callers in src/ and the SNMP RFCs: the user-based
// security model of RFC 3414 (key localisation, HMAC-MD5-96, HMAC-SHA-96, CBC-DES privacy).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Lextm.SharpSnmpLib.Security
{
    public interface IAuthenticationProvider
    {
        // The pass phrase turned into a key localised to the engine (RFC 3414 A.2).
        byte[] PasswordToKey(byte[] password, byte[] engineId);

        // The 12-byte digest of a whole message whose digest field holds zeros.
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        byte[] Encrypt(byte[] data, byte[] engineId, int engineBoots, out byte[] parameters);

        byte[] Decrypt(byte[] data, byte[] engineId, byte[] parameters);
    }

    // No authentication (noAuthNoPriv).
    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        private DefaultAuthenticationProvider() { }

        public static DefaultAuthenticationProvider Instance { get; } = new DefaultAuthenticationProvider();

        public byte[] PasswordToKey(byte[] password, byte[] engineId) => throw new NotSupportedException("no authentication");

        public byte[] ComputeHash(byte[] message, byte[] engineId) => throw new NotSupportedException("no authentication");
    }

    public sealed class MD5AuthenticationProvider : IAuthenticationProvider
    {
        private readonly LocalKey m_Key;

        public MD5AuthenticationProvider(OctetString phrase) => m_Key = new LocalKey(phrase.GetRaw(), this);

        public byte[] PasswordToKey(byte[] password, byte[] engineId) => LocalKey.Localize(MD5.HashData, password, engineId);

        public byte[] ComputeHash(byte[] message, byte[] engineId) => HMACMD5.HashData(m_Key.For(engineId), message).Take(12).ToArray();
    }

    public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
    {
        private readonly LocalKey m_Key;

        public SHA1AuthenticationProvider(OctetString phrase) => m_Key = new LocalKey(phrase.GetRaw(), this);

        public byte[] PasswordToKey(byte[] password, byte[] engineId) => LocalKey.Localize(SHA1.HashData, password, engineId);

        public byte[] ComputeHash(byte[] message, byte[] engineId) => HMACSHA1.HashData(m_Key.For(engineId), message).Take(12).ToArray();
    }

    // No privacy: the scoped PDU goes in clear.
    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth) => AuthenticationProvider = auth;

        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] data, byte[] engineId, int engineBoots, out byte[] parameters)
        {
            parameters = new byte[0];
            return data;
        }

        public byte[] Decrypt(byte[] data, byte[] engineId, byte[] parameters) => data;
    }

    // CBC-DES (RFC 3414 8): key = first 8 bytes of the localised privacy key, pre-IV = the next 8;
    // the salt (engine boots, then a local counter) goes out as the privacy parameters and the IV is
    // the pre-IV xor the salt.
    public sealed class DESPrivacyProvider : IPrivacyProvider
    {
        private static int s_Salt = RandomNumberGenerator.GetInt32(int.MaxValue);
        private readonly LocalKey m_Key;

        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
        {
            AuthenticationProvider = auth;
            m_Key = new LocalKey(phrase.GetRaw(), auth);
        }

        public static bool IsSupported { get; } = Probe();

        public IAuthenticationProvider AuthenticationProvider { get; }

        public byte[] Encrypt(byte[] data, byte[] engineId, int engineBoots, out byte[] parameters)
        {
            var salt = Interlocked.Increment(ref s_Salt);
            parameters = BitConverter.GetBytes(engineBoots).Reverse().Concat(BitConverter.GetBytes(salt).Reverse()).ToArray();
            var padded = new byte[(data.Length + 7) / 8 * 8];
            data.CopyTo(padded, 0);
            using (var des = Create(engineId, parameters, out var iv)) return des.EncryptCbc(padded, iv, PaddingMode.None);
        }

        public byte[] Decrypt(byte[] data, byte[] engineId, byte[] parameters)
        {
            if (parameters.Length != 8 || data.Length % 8 != 0) throw new CryptographicException("DES: bad privacy parameters or data length");
            using (var des = Create(engineId, parameters, out var iv)) return des.DecryptCbc(data, iv, PaddingMode.None);
        }

        private DES Create(byte[] engineId, byte[] salt, out byte[] iv)
        {
            var key = m_Key.For(engineId);
            iv = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
            var des = DES.Create();
            des.Key = key.Take(8).ToArray();
            return des;
        }

        private static bool Probe()
        {
            try
            {
                using (var des = DES.Create()) return des.EncryptEcb(new byte[8], PaddingMode.None).Length == 8;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // A pass phrase's key, localised by an authentication provider and kept for the last engine ID.
    internal sealed class LocalKey
    {
        private readonly byte[] m_Phrase;
        private readonly IAuthenticationProvider m_Auth;
        private byte[] m_EngineId;
        private byte[] m_Key;

        internal LocalKey(byte[] phrase, IAuthenticationProvider auth)
        {
            m_Phrase = phrase;
            m_Auth = auth;
        }

        internal byte[] For(byte[] engineId)
        {
            lock (this)
            {
                if (m_EngineId == null || !m_EngineId.SequenceEqual(engineId))
                {
                    m_Key = m_Auth.PasswordToKey(m_Phrase, engineId);
                    m_EngineId = engineId;
                }
                return m_Key;
            }
        }

        // RFC 3414 A.2: hash 1 MB of the repeated pass phrase, then hash key + engine ID + key.
        internal static byte[] Localize(Func<byte[], byte[]> hash, byte[] password, byte[] engineId)
        {
            if (password.Length == 0) throw new ArgumentException("empty pass phrase");
            var expanded = new byte[1048576];
            for (var i = 0; i < expanded.Length; i++) expanded[i] = password[i % password.Length];
            var key = hash(expanded);
            return hash(key.Concat(engineId).Concat(key).ToArray());
        }
    }
}
