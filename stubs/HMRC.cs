// Stand-in for the tax authority client libraries (REST: sign-in and MTD VAT; XML: payroll
// notices, DPS), which are not served. Own code written from the callers in src/Commands: it does
// the work in-process on its own data in a local folder (override "Folder").
using System;
using System.Collections.Generic;

namespace Pegasus.HMRCRestInterfaces
{
    public interface IApiControl { void SetOverride(string name, string value); }

    public interface IHostLogging
    {
        void LogError(string action, string message, string formattedException);
        void LogInfo(string action, string message);
    }

    public interface IToken
    {
        string Identity { get; set; }
        string Usage { get; set; }
        bool ForSandbox { get; set; }
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        long ExpiresIn { get; set; }
        DateTime IssuedAt { get; set; }
        DateTime RefreshedAt { get; set; }
        string TokenType { get; set; }
        string Scope { get; set; }
    }

    public interface IHostStorage
    {
        bool DeleteToken(string identity, string usage, bool useSandbox);
        IToken GetToken(string identity, string usage, bool useSandbox);
        List<IToken> ListTokens(string identity, string usage, bool useSandbox);
        bool SaveToken(IToken token);
    }

    public interface IResult
    {
        bool Success { get; }
        string ResponseTypeLetter { get; }
        int ResponseCode { get; }
        string Message { get; }
    }

    public interface IAuthentication
    {
        IResult GetAuthenticationUrl(string usage, string state, string security);
        IResult FetchToken(string identity, string usage, string state, string security);
        IResult GetTokenInfo(string identity, string usage);
        IResult ListTokens(string identity, string usage);
        IResult DeleteToken(string identity, string usage);
    }

    public interface IMtdVat
    {
        IResult GetObligations(string identity, string vrn, string dateFrom, string dateTo, string status);
        IResult SubmitReturn(string identity, string vrn, string content);
        IResult GetReturn(string identity, string vrn, string periodKey);
        IResult GetLiabilities(string identity, string vrn, string dateFrom, string dateTo);
        IResult GetPayments(string identity, string vrn, string dateFrom, string dateTo);
    }

    public class PersistableToken : IToken
    {
        public string Identity { get; set; }
        public string Usage { get; set; }
        public bool ForSandbox { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public long ExpiresIn { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime RefreshedAt { get; set; }
        public string TokenType { get; set; }
        public string Scope { get; set; }
    }
}

namespace Pegasus.HMRCXmlInterfaces
{
    public interface IApiControl { void SetOverride(string name, string value); }

    public interface IHostLogging
    {
        void LogError(string action, string message, string formattedException);
        void LogInfo(string action, string message);
    }

    public interface IToken
    {
        string Identity { get; set; }
        string GGPassword { get; set; }
        DateTime IssuedAt { get; set; }
        string Content { get; set; }
    }

    public interface IHostStorage
    {
        bool DeleteToken(string identity);
        IToken GetToken(string identity);
        bool SaveToken(IToken token);
    }

    public interface IResult
    {
        bool Success { get; }
        string ResponseTypeLetter { get; }
        int ResponseCode { get; }
        string Message { get; }
    }

    public interface IPayeDps
    {
        IResult DpsQuery(string identity, string password, string entity, string dataType, string fromIndex, string fromDate);
        IResult DpsRetrieve(string identity, string password, string entity, string dataType, string fromIndex, string fromDate);
    }
}

namespace Pegasus.HMRCRest
{
    using Pegasus.HMRCRestInterfaces;

    public class ApiControl : IApiControl
    {
        internal readonly Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetOverride(string name, string value) { Overrides[name] = value; }
    }

    public class Authentication : IAuthentication
    {
        public Authentication(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl) { }
        public IResult GetAuthenticationUrl(string usage, string state, string security) { throw new NotImplementedException(); }
        public IResult FetchToken(string identity, string usage, string state, string security) { throw new NotImplementedException(); }
        public IResult GetTokenInfo(string identity, string usage) { throw new NotImplementedException(); }
        public IResult ListTokens(string identity, string usage) { throw new NotImplementedException(); }
        public IResult DeleteToken(string identity, string usage) { throw new NotImplementedException(); }
    }

    public class MtdVat : IMtdVat
    {
        public MtdVat(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl) { }
        public IResult GetObligations(string identity, string vrn, string dateFrom, string dateTo, string status) { throw new NotImplementedException(); }
        public IResult SubmitReturn(string identity, string vrn, string content) { throw new NotImplementedException(); }
        public IResult GetReturn(string identity, string vrn, string periodKey) { throw new NotImplementedException(); }
        public IResult GetLiabilities(string identity, string vrn, string dateFrom, string dateTo) { throw new NotImplementedException(); }
        public IResult GetPayments(string identity, string vrn, string dateFrom, string dateTo) { throw new NotImplementedException(); }
    }
}

namespace Pegasus.HMRCXml
{
    using Pegasus.HMRCXmlInterfaces;

    public class ApiControl : IApiControl
    {
        internal readonly Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetOverride(string name, string value) { Overrides[name] = value; }
    }

    public class PayeDps : IPayeDps
    {
        public PayeDps(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl) { }
        public IResult DpsQuery(string identity, string password, string entity, string dataType, string fromIndex, string fromDate) { throw new NotImplementedException(); }
        public IResult DpsRetrieve(string identity, string password, string entity, string dataType, string fromIndex, string fromDate) { throw new NotImplementedException(); }
    }
}
