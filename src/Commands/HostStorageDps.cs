/*
 * Keeps one encrypted text value per identity in the settings store, under the group DpsToken.
 * SaveToken joins password, issue time and content into a single string with a separator before
 * and after each part, encrypts it with the identity passed to Cryptography, and saves it.
 * GetToken reverses this and uses Extract to pull each part back out by name. A token therefore
 * reads back only through this class's format, with the same identity given to Decrypt as was
 * given to Encrypt.
 */
using System;
using System.Globalization;
using Pegasus.HMRCXmlInterfaces;
using Pegasus.Scheduler.Data;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Security;
using IToken = Pegasus.HMRCXmlInterfaces.IToken;

namespace Pegasus.Scheduler.Commands
{
    public class HostStorageDps : IHostStorage
    {
        /// <summary>
        /// With the invariant culture the slashes and colons stay literal. Only whole seconds are
        /// kept, so the milliseconds of IssuedAt are lost on save.
        /// </summary>
        private const string InvariantDateFormat = "dd/MM/yyyy HH:mm:ss";
        private const string Sep = "<<@@>>";
        private const string SettingsGroupForTokens = "DpsToken";
        private const string PartForGGPass = "GGPassword";
        private const string PartForIssuedAt = "IssuedAt";
        private const string PartForContent = "Content";

        public bool DeleteToken(string identity)
        {
            // Deletion stores a null value for the identity and reports true whatever the store
            // held.
            SettingsManager.SaveSetting(SettingsGroupForTokens, identity, null);
            return true;
        }

        public HMRCXmlInterfaces.IToken GetToken(string identity)
        {
            var encoded = SettingsManager.GetSetting(SettingsGroupForTokens, identity);
            if (string.IsNullOrEmpty(encoded))
            {
                return null;
            }

            // Any failure while decrypting or parsing yields null, as if no token were stored.
            // This includes a missing IssuedAt part, which makes ParseExact throw.
            try
            {
                var serialized = Cryptography.Decrypt(encoded, identity);
                var result = new PersistableToken
                {
                    Identity = identity,
                    GGPassword = Extract(serialized, PartForGGPass),
                    IssuedAt = DateTime.ParseExact(Extract(serialized, PartForIssuedAt), InvariantDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal),
                    Content = Extract(serialized, PartForContent)
                };
                return result;
            }
            catch
            {
                return null;
            }
        }

        public bool SaveToken(HMRCXmlInterfaces.IToken token)
        {
            var issuedAt = token.IssuedAt.ToString(InvariantDateFormat, CultureInfo.InvariantCulture);
            var original = Sep + PartForGGPass + "=" + token.GGPassword + 
                           Sep + PartForIssuedAt + "=" + issuedAt + 
                           Sep + PartForContent + "=" + token.Content + Sep;
            var encoded = Cryptography.Encrypt(original, token.Identity);

            SettingsManager.SaveSetting(SettingsGroupForTokens, token.Identity, encoded);
            return true;
        }

        /// <summary>
        /// Example: for "&lt;&lt;@@&gt;&gt;Content=abc&lt;&lt;@@&gt;&gt;" and the key Content, the
        /// marker ends at index 14 and the next separator starts at 17, so "abc" is returned.
        /// </summary>
        private string Extract(string encoded, string key)
        {
            var token = Sep + key + "=";
            var prefix = encoded.IndexOf(token);
            if (prefix < 0)
            {
                return null;
            }

            prefix += token.Length;
            // IndexOf returns -1 when no closing separator follows. That is below prefix, so the
            // method returns null.
            var suffix = encoded.IndexOf(Sep, prefix);
            if (suffix < prefix)
            {
                return null;
            }

            return encoded.Substring(prefix, suffix - prefix);
        }
    }
}
