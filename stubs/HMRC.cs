// Stand-in for the tax authority client libraries (REST: sign-in and MTD VAT; XML: payroll
// notices, DPS), which are not served. Own code written from the callers in src/Commands: it does
// the work in-process on its own data in a local folder (override "Folder").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

        internal bool Sandbox => Overrides.TryGetValue("Live", out var live) && live == "No";

        /// <summary>The stand-in's own data: override "Folder", else CommonApplicationData/Pegasus/HmrcRest.</summary>
        internal string Folder(string part) => Directory.CreateDirectory(Path.Combine(Overrides.TryGetValue("Folder", out var folder) && folder != ""
            ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pegasus", "HmrcRest"), part)).FullName;
    }

    /// <summary>One answer of either library; implements both sides' IResult.</summary>
    internal class Result : IResult, HMRCXmlInterfaces.IResult
    {
        public bool Success { get; set; }
        public string ResponseTypeLetter { get; set; }
        public int ResponseCode { get; set; }
        public string Message { get; set; }

        internal static Result Ok(int code, string message) => new Result { Success = true, ResponseTypeLetter = "S", ResponseCode = code, Message = message };
        internal static Result Error(int code, string message) => new Result { Success = false, ResponseTypeLetter = "E", ResponseCode = code, Message = message };

        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
        }

        internal static string NewCode()
        {
            var bytes = new byte[20];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        internal Result Logged(string action, IHostLogging logging)
        {
            logging?.LogInfo(action, ResponseTypeLetter + ResponseCode + "=" + Message);
            return this;
        }

        internal Result Logged(string action, HMRCXmlInterfaces.IHostLogging logging)
        {
            logging?.LogInfo(action, ResponseTypeLetter + ResponseCode + "=" + Message);
            return this;
        }
    }

    public class Authentication : IAuthentication
    {
        internal const long Lifetime = 14400;
        private readonly IHostStorage _storage;
        private readonly IHostLogging _logging;
        private readonly ApiControl _control;

        public Authentication(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _storage = hostStorage;
            _logging = hostLogging;
            _control = (ApiControl)apiControl;
        }

        /// <summary>Keeps the state with the usage and a hash of the security code until FetchToken.</summary>
        public IResult GetAuthenticationUrl(string usage, string state, string security)
        {
            if (string.IsNullOrEmpty(usage) || string.IsNullOrEmpty(state) || string.IsNullOrEmpty(security))
                return Result.Error(400, "Usage, State and Security are required").Logged("GetAuthenticationUrl", _logging);
            File.WriteAllLines(Path.Combine(_control.Folder("pending"), Result.Hash(state)), new[] { usage, Result.Hash(security) });
            // No request leaves the machine here: the address is local and FetchToken checks the
            // kept state file, whereas HMRC's OAuth sign-in runs on its own authorization service.
            return Result.Ok(200, "http://localhost/oauth/authorize?response_type=code&scope=" + Uri.EscapeDataString(Scope(usage)) +
                                  "&state=" + Uri.EscapeDataString(state) + "&code_challenge=" + Result.Hash(security)).Logged("GetAuthenticationUrl", _logging);
        }

        public IResult FetchToken(string identity, string usage, string state, string security)
        {
            var pending = Path.Combine(_control.Folder("pending"), Result.Hash(state));
            if (string.IsNullOrEmpty(identity) || !File.Exists(pending))
                return Result.Error(400, "Unknown state or no identity").Logged("FetchToken", _logging);
            var kept = File.ReadAllLines(pending);
            if (kept[0] != usage || kept[1] != Result.Hash(security))
                return Result.Error(401, "Usage or security does not match the sign-in").Logged("FetchToken", _logging);
            File.Delete(pending);
            var now = DateTime.Now;
            var token = new PersistableToken
            {
                Identity = identity, Usage = usage, ForSandbox = _control.Sandbox, AccessToken = Result.NewCode(), RefreshToken = Result.NewCode(),
                ExpiresIn = Lifetime, IssuedAt = now, RefreshedAt = now, TokenType = "bearer", Scope = Scope(usage)
            };
            // The issuing side remembers its tokens, so a VAT call can check the one it is shown.
            File.WriteAllText(Path.Combine(_control.Folder("tokens"), Result.Hash(token.AccessToken)), identity);
            _storage.SaveToken(token);
            return Result.Ok(200, "Token issued for " + identity).Logged("FetchToken", _logging);
        }

        public IResult GetTokenInfo(string identity, string usage)
        {
            var token = _storage.GetToken(identity, usage, _control.Sandbox);
            if (token == null)
                return Result.Error(404, "No token for " + identity + " " + usage).Logged("GetTokenInfo", _logging);
            return Result.Ok(200, JsonConvert.SerializeObject(Info(token))).Logged("GetTokenInfo", _logging);
        }

        public IResult ListTokens(string identity, string usage)
        {
            return Result.Ok(200, JsonConvert.SerializeObject(_storage.ListTokens(identity, usage, _control.Sandbox).Select(Info))).Logged("ListTokens", _logging);
        }

        public IResult DeleteToken(string identity, string usage)
        {
            return (_storage.DeleteToken(identity, usage, _control.Sandbox)
                ? Result.Ok(200, "Token deleted") : Result.Error(404, "No token for " + identity + " " + usage)).Logged("DeleteToken", _logging);
        }

        private static string Scope(string usage) => "read:" + usage.ToLowerInvariant() + " write:" + usage.ToLowerInvariant();

        private static object Info(IToken t) => new
        {
            identity = t.Identity, usage = t.Usage, sandbox = t.ForSandbox, scope = t.Scope,
            issuedAt = t.IssuedAt, expiresAt = t.RefreshedAt.AddSeconds(t.ExpiresIn)
        };
    }

    /// <summary>VAT returns kept per VRN in the stand-in's folder (vat/VRN/PERIODKEY.json, payments.json).</summary>
    public class MtdVat : IMtdVat
    {
        internal const string Usage = "VAT";
        private readonly IHostStorage _storage;
        private readonly IHostLogging _logging;
        private readonly ApiControl _control;

        public MtdVat(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _storage = hostStorage;
            _logging = hostLogging;
            _control = (ApiControl)apiControl;
        }

        /// <summary>Calendar quarters overlapping the dates; F when a return is kept, else O.</summary>
        public IResult GetObligations(string identity, string vrn, string dateFrom, string dateTo, string status)
        {
            return Call("GetObligations", identity, vrn, dateFrom, dateTo, (folder, from, to) =>
            {
                var list = new List<object>();
                for (var start = new DateTime(from.Year, (from.Month - 1) / 3 * 3 + 1, 1); start <= to; start = start.AddMonths(3))
                {
                    var key = start.ToString("yy") + "A" + ((start.Month + 2) / 3);
                    var found = File.Exists(Path.Combine(folder, key + ".json")) ? "F" : "O";
                    if (status == null || status == found)
                        list.Add(new { periodKey = key, start = Day(start), end = Day(start.AddMonths(3).AddDays(-1)), due = Day(start.AddMonths(4).AddDays(6)), status = found });
                }
                return Result.Ok(200, JsonConvert.SerializeObject(new { obligations = list }));
            });
        }

        public IResult SubmitReturn(string identity, string vrn, string content)
        {
            return Call("SubmitReturn", identity, vrn, null, null, (folder, from, to) =>
            {
                var body = JObject.Parse(content ?? "");
                var key = (string)body["periodKey"];
                // Only periodKey, netVatDue and finalised are checked; HMRC's submit-return
                // endpoint also requires the other VAT return boxes, such as vatDueSales and
                // totalValueSalesExVAT.
                if (key == null || !Regex.IsMatch(key, @"^\d\dA[1-4]$") || (decimal?)body["netVatDue"] == null)
                    return Result.Error(400, "INVALID_REQUEST");
                if ((bool?)body["finalised"] != true)
                    return Result.Error(403, "NOT_FINALISED");
                var file = Path.Combine(folder, key + ".json");
                if (File.Exists(file))
                    return Result.Error(403, "DUPLICATE_SUBMISSION");
                body["processingDate"] = DateTime.UtcNow.ToString("s") + "Z";
                body["formBundleNumber"] = Result.NewCode().Substring(0, 12);
                File.WriteAllText(file, body.ToString(Formatting.None));
                return Result.Ok(201, new JObject { ["processingDate"] = body["processingDate"], ["formBundleNumber"] = body["formBundleNumber"] }.ToString(Formatting.None));
            });
        }

        public IResult GetReturn(string identity, string vrn, string periodKey)
        {
            return Call("GetReturn", identity, vrn, null, null, (folder, from, to) =>
            {
                var file = Path.Combine(folder, Path.GetFileName(periodKey ?? "") + ".json");
                return File.Exists(file) ? Result.Ok(200, File.ReadAllText(file)) : Result.Error(404, "NOT_FOUND");
            });
        }

        /// <summary>A debit charge for each kept return with VAT due whose quarter overlaps the dates.</summary>
        public IResult GetLiabilities(string identity, string vrn, string dateFrom, string dateTo)
        {
            return Call("GetLiabilities", identity, vrn, dateFrom, dateTo, (folder, from, to) =>
            {
                var list = Directory.GetFiles(folder, "??A?.json").Select(f => JObject.Parse(File.ReadAllText(f)))
                    .Select(r => new { start = Start((string)r["periodKey"]), due = (decimal)r["netVatDue"] })
                    .Where(r => r.due > 0 && r.start <= to && r.start.AddMonths(3) > from)
                    .Select(r => new { taxPeriod = new { from = Day(r.start), to = Day(r.start.AddMonths(3).AddDays(-1)) }, type = "VAT Return Debit Charge",
                                       originalAmount = r.due, due = Day(r.start.AddMonths(4).AddDays(6)) }).ToList();
                return list.Count == 0 ? Result.Error(404, "NOT_FOUND") : Result.Ok(200, JsonConvert.SerializeObject(new { liabilities = list }));
            });
        }

        /// <summary>Payments received between the dates, from payments.json ([{"amount":..,"received":"yyyy-MM-dd"}]).</summary>
        public IResult GetPayments(string identity, string vrn, string dateFrom, string dateTo)
        {
            return Call("GetPayments", identity, vrn, dateFrom, dateTo, (folder, from, to) =>
            {
                var file = Path.Combine(folder, "payments.json");
                var list = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)).Where(p => (DateTime)p["received"] >= from && (DateTime)p["received"] <= to).ToList() : new List<JToken>();
                return list.Count == 0 ? Result.Error(404, "NOT_FOUND") : Result.Ok(200, JsonConvert.SerializeObject(new { payments = list }));
            });
        }

        /// <summary>Checks the identity's stored token against the issued ones, the VRN and the dates, then does the work.</summary>
        private IResult Call(string action, string identity, string vrn, string dateFrom, string dateTo, Func<string, DateTime, DateTime, Result> work)
        {
            try
            {
                var token = _storage.GetToken(identity, Usage, _control.Sandbox);
                if (token == null)
                    return Result.Error(401, "No " + Usage + " token for " + identity + ": sign in first").Logged(action, _logging);
                var issued = Path.Combine(_control.Folder("tokens"), Result.Hash(token.AccessToken));
                if (!File.Exists(issued) || File.ReadAllText(issued) != identity || token.RefreshedAt.AddSeconds(token.ExpiresIn) < DateTime.Now)
                    return Result.Error(401, "INVALID_CREDENTIALS").Logged(action, _logging);
                if (vrn == null || !Regex.IsMatch(vrn, @"^\d{9}$"))
                    return Result.Error(400, "VRN_INVALID").Logged(action, _logging);
                DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
                if (dateFrom != null || dateTo != null)
                {
                    if (!DateTime.TryParseExact(dateFrom, "yyyy-MM-dd", null, 0, out from) || !DateTime.TryParseExact(dateTo, "yyyy-MM-dd", null, 0, out to) || to < from)
                        return Result.Error(400, "INVALID_DATE_RANGE").Logged(action, _logging);
                }
                return work(_control.Folder(Path.Combine("vat", vrn)), from, to).Logged(action, _logging);
            }
            catch (Exception ex)
            {
                _logging?.LogError(action, ex.Message, ex.ToString());
                return Result.Error(400, ex.Message);
            }
        }

        private static DateTime Start(string key) => new DateTime(2000 + int.Parse(key.Substring(0, 2)), (key[3] - '1') * 3 + 1, 1);

        private static string Day(DateTime date) => date.ToString("yyyy-MM-dd");
    }
}

namespace Pegasus.HMRCXml
{
    using Pegasus.HMRCXmlInterfaces;
    using Result = Pegasus.HMRCRest.Result;

    public class ApiControl : IApiControl
    {
        internal readonly Dictionary<string, string> Overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetOverride(string name, string value) { Overrides[name] = value; }

        /// <summary>The stand-in's own data: override "Folder", else CommonApplicationData/Pegasus/HmrcXml.</summary>
        internal string Folder(string part) => Directory.CreateDirectory(Path.Combine(Overrides.TryGetValue("Folder", out var folder) && folder != ""
            ? folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pegasus", "HmrcXml"), part)).FullName;
    }

    internal class GatewayToken : IToken
    {
        public string Identity { get; set; }
        public string GGPassword { get; set; }
        public DateTime IssuedAt { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// Payroll notices answered from notices/ENTITY/DATATYPE/INDEX_yyyy-MM-dd.xml in the stand-in's
    /// folder, after a gateway sign-in (an identity enrols with its first password).
    /// </summary>
    public class PayeDps : IPayeDps
    {
        private readonly IHostStorage _storage;
        private readonly IHostLogging _logging;
        private readonly ApiControl _control;

        public PayeDps(IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            _storage = hostStorage;
            _logging = hostLogging;
            _control = (ApiControl)apiControl;
        }

        public IResult DpsQuery(string identity, string password, string entity, string dataType, string fromIndex, string fromDate)
        {
            return Call("DpsQuery", identity, password, entity, dataType, fromIndex, fromDate,
                        notices => Result.Ok(200, notices.Count + " notices" + (notices.Count > 0 ? ", last index " + notices.Last().Key : "")));
        }

        public IResult DpsRetrieve(string identity, string password, string entity, string dataType, string fromIndex, string fromDate)
        {
            return Call("DpsRetrieve", identity, password, entity, dataType, fromIndex, fromDate,
                        notices => Result.Ok(200, "<Notices>" + string.Concat(notices.Select(n => File.ReadAllText(n.Value))) + "</Notices>"));
        }

        private IResult Call(string action, string identity, string password, string entity, string dataType, string fromIndex, string fromDate,
                             Func<List<KeyValuePair<int, string>>, Result> answer)
        {
            try
            {
                if (!SignIn(identity, password))
                    return Result.Error(401, "Authentication failure").Logged(action, _logging);
                int from = 0;
                DateTime since = DateTime.MinValue;
                if ((fromIndex != "" && !int.TryParse(fromIndex, out from)) || (fromDate != "" && !DateTime.TryParseExact(fromDate, "yyyy-MM-dd", null, 0, out since)))
                    return Result.Error(400, "Invalid FromIndex or FromDate").Logged(action, _logging);
                var notices = Directory.GetFiles(_control.Folder(Path.Combine("notices", Regex.Replace(entity, @"[^\w-]", "_"), Path.GetFileName(dataType))), "*_*.xml")
                    .Select(f => new { file = f, parts = Path.GetFileNameWithoutExtension(f).Split('_') })
                    .Where(n => int.Parse(n.parts[0]) >= from && DateTime.ParseExact(n.parts[1], "yyyy-MM-dd", null) >= since)
                    .Select(n => new KeyValuePair<int, string>(int.Parse(n.parts[0]), n.file)).OrderBy(n => n.Key).ToList();
                return answer(notices).Logged(action, _logging);
            }
            catch (Exception ex)
            {
                _logging?.LogError(action, ex.Message, ex.ToString());
                return Result.Error(400, ex.Message);
            }
        }

        /// <summary>Reuses the kept gateway token while it is under an hour old and for the same password; else signs in again.</summary>
        private bool SignIn(string identity, string password)
        {
            if (string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(password))
                return false;
            var gateway = _control.Folder("gateway");
            var token = _storage.GetToken(identity);
            if (token != null && token.GGPassword == password && token.IssuedAt > DateTime.Now.AddHours(-1) && File.Exists(Path.Combine(gateway, Result.Hash(token.Content) + ".token")))
                return true;
            var user = Path.Combine(gateway, Result.Hash(identity) + ".user");
            if (File.Exists(user) && File.ReadAllText(user) != Result.Hash(identity + password))
                return false;
            File.WriteAllText(user, Result.Hash(identity + password));
            token = new GatewayToken { Identity = identity, GGPassword = password, IssuedAt = DateTime.Now, Content = Result.NewCode() };
            File.WriteAllText(Path.Combine(gateway, Result.Hash(token.Content) + ".token"), identity);
            return _storage.SaveToken(token);
        }
    }
}
