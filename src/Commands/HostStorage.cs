/*
 * Keeps authentication tokens in the AuthTokens table, one row per combination of identity, usage
 * and sandbox flag. Each method opens its own context through ContextWrapper and disposes it
 * before returning, so no tracked entity outlives a call. ConvertToIToken turns rows into
 * PersistableToken objects on the way out. SaveToken uses UpdateAuthTokenFromIToken either to
 * build a new row or to overwrite an existing one's fields, which makes it an insert-or-update.
 */
using System.Collections.Generic;
using System.Linq;
using Pegasus.HMRCRestInterfaces;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Commands
{
    public class HostStorage : IHostStorage
    {
        public bool DeleteToken(string identity, string usage, bool useSandbox)
        {
            using (var db = ContextWrapper.NewContext())
            {
                // Only the first row that matches all three key fields is removed. When none
                // exists it returns false without calling SaveChanges.
                var existingToken = db.AuthTokens.FirstOrDefault(t => t.Identity == identity && t.Usage == usage && t.Sandbox == useSandbox);
                if (existingToken != null)
                {
                    db.AuthTokens.Remove(existingToken);
                    db.SaveChanges();
                    return true;
                }
                return false;
            }
        }

        public IToken GetToken(string identity, string usage, bool useSandbox)
        {
            using (var db = ContextWrapper.NewContext())
            {
                // Returns null rather than throwing when no row matches.
                var existingToken = db.AuthTokens.FirstOrDefault(t => t.Identity == identity && t.Usage == usage && t.Sandbox == useSandbox);
                if (existingToken != null)
                {
                    return ConvertToIToken(existingToken);
                }
                return null;
            }
        }

        public List<IToken> ListTokens(string identity, string usage, bool useSandbox)
        {
            using (var db = ContextWrapper.NewContext())
            {
                // A null identity or usage matches any value for that field, but the sandbox flag
                // must always match. For example, ListTokens(null, "api", false) returns every
                // non-sandbox row with usage "api". AsEnumerable moves the remaining steps into
                // memory, because ConvertToIToken cannot be translated into a database query.
                return db.AuthTokens
                    .Where(pt => (pt.Identity == identity || identity == null) && (pt.Usage == usage || usage == null) && pt.Sandbox == useSandbox)
                    .AsEnumerable()
                    .Select(t => ConvertToIToken(t))
                    .ToList();
            }
        }

        public bool SaveToken(IToken token)
        {
            using (var db = ContextWrapper.NewContext())
            {
                // The lookup key is identity, usage and sandbox. The adding flag must be taken
                // before the update call, because that call replaces a null with a new entity.
                var existingToken = db.AuthTokens.FirstOrDefault(t => t.Identity == token.Identity && t.Usage == token.Usage && t.Sandbox == token.ForSandbox);
                var adding = existingToken == null;
                existingToken = UpdateAuthTokenFromIToken(existingToken, token);
                // Only a new entity needs Add. An existing one is already tracked by this context,
                // so changing its fields is enough for SaveChanges to write them.
                if (adding)
                {
                    db.AuthTokens.Add(existingToken);
                }
                db.SaveChanges();
            }
            // Returns true on every path that does not throw.
            return true;
        }

        private IToken ConvertToIToken(Scheduler.EF.AuthToken source)
        {
            var result = new PersistableToken
            {
                Identity = source.Identity,
                Usage = source.Usage,
                ForSandbox = source.Sandbox,
                AccessToken = source.AccessToken,
                RefreshToken = source.RefreshToken,
                ExpiresIn = source.ExpiresIn,
                IssuedAt = source.IssuedAt,
                RefreshedAt = source.RefreshedAt,
                TokenType = source.TokenType,
                Scope = source.Scope
            };
            return result;
        }

        /// <summary>
        /// On update the three key fields are left as they are, since the row was found by them.
        /// ExpiresIn is cast to int in both branches.
        /// </summary>
        private EF.AuthToken UpdateAuthTokenFromIToken(EF.AuthToken target, IToken source)
        {
            if (target == null)
            {
                target = new Scheduler.EF.AuthToken
                {
                    Identity = source.Identity,
                    Usage = source.Usage,
                    Sandbox = source.ForSandbox,
                    AccessToken = source.AccessToken,
                    RefreshToken = source.RefreshToken,
                    ExpiresIn = (int)source.ExpiresIn,
                    IssuedAt = source.IssuedAt,
                    RefreshedAt = source.RefreshedAt,
                    TokenType = source.TokenType,
                    Scope = source.Scope
                };
            }
            else
            {
                target.AccessToken = source.AccessToken;
                target.RefreshToken = source.RefreshToken;
                target.ExpiresIn = (int)source.ExpiresIn;
                target.IssuedAt = source.IssuedAt;
                target.RefreshedAt = source.RefreshedAt;
                target.TokenType = source.TokenType;
                target.Scope = source.Scope;
            }
            return target;
        }
    }
}
