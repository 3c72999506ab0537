/*
 * Drives the scheduler service end to end through the shared "Service" fixture: each test builds a
 * NamedStringsMessage whose first pair is Override.Folder, sends it with RunCommand, and checks
 * Success and the answer text, which carries a status prefix such as S200= or E401=. The override
 * folder is a fresh temporary path, and tests place input files under it (payments, notices) and
 * inspect files the service leaves there (gateway tokens). Token rows are counted straight from
 * PostgreSQL. Log files are read from the fixture's DataPath.
 */
using Npgsql;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Pegasus.Scheduler.Tests
{
    [Collection("Service")]
    public class CommandsTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own GUID-named folder.
        /// Only paths the test creates or the service writes exist under it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hmrc-tests-" + Guid.NewGuid().ToString("N"));

        public CommandsTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void SignInKeepsTheTokenInAuthTokensUntilDeleted()
        {
            // GetUrl registers State st-1 with Security "verifier"; FetchToken then has to present
            // the same pair.
            string url = Run(true, "Authentication.GetUrl", "Usage", "VAT", "State", "st-1", "Security", "verifier");
            Assert.StartsWith("S200=http://localhost/oauth/authorize?", url);
            Assert.Contains("state=st-1", url);
            // A wrong Security value gives 401, the right one succeeds, and the same pair used
            // again gives 400, so a state can be exchanged once only.
            Assert.StartsWith("E401=", Run(false, "Authentication.FetchToken", "Identity", "auth-user", "Usage", "VAT", "State", "st-1", "Security", "other"));
            Run(true, "Authentication.FetchToken", "Identity", "auth-user", "Usage", "VAT", "State", "st-1", "Security", "verifier");
            Assert.StartsWith("E400=", Run(false, "Authentication.FetchToken", "Identity", "auth-user", "Usage", "VAT", "State", "st-1", "Security", "verifier"));
            // After three FetchToken calls only one AuthTokens row exists for the identity.
            Assert.Equal(1, TokenRows("auth-user"));

            Assert.Contains("\"scope\":\"read:vat write:vat\"", Run(true, "Authentication.GetTokenInfo", "Identity", "auth-user", "Usage", "VAT"));
            Assert.Contains("\"identity\":\"auth-user\"", Run(true, "Authentication.ListTokens", "Usage", "VAT"));
            // ListTokens filters by Usage, so a token stored for VAT does not show under "Other"
            // and the answer is an empty JSON array.
            Assert.Equal("S200=[]", Run(true, "Authentication.ListTokens", "Identity", "auth-user", "Usage", "Other"));

            Run(true, "Authentication.DeleteToken", "Identity", "auth-user", "Usage", "VAT");
            Assert.Equal(0, TokenRows("auth-user"));
            // Once the row is gone, both delete and info for the identity give 404.
            Assert.StartsWith("E404=", Run(false, "Authentication.DeleteToken", "Identity", "auth-user", "Usage", "VAT"));
            Assert.StartsWith("E404=", Run(false, "Authentication.GetTokenInfo", "Identity", "auth-user", "Usage", "VAT"));
        }

        [Fact]
        public void VatReturnIsSubmittedAndAnswersObligationsLiabilitiesAndPayments()
        {
            SignIn("vat-user");
            const string vrn = "123456789";
            string[] dates = { "DateFrom", "2024-01-01", "DateTo", "2024-06-30" };
            // January to June spans two quarterly obligations, so two open ("O") statuses are
            // expected before anything is submitted.
            Assert.Equal(2, Count(Run(true, "MtdVat.GetObligations", Params("vat-user", vrn, dates)), "\"status\":\"O\""));

            string body = "{\"periodKey\":\"24A1\",\"vatDueSales\":150.0,\"netVatDue\":120.5,\"finalised\":true}";
            // The same periodKey sent again is refused as a duplicate. The third call changes the
            // key to 24A2 and "finalised" to false (the body has no other "true"), which is
            // refused as NOT_FINALISED.
            Assert.Contains("formBundleNumber", Run(true, "MtdVat.SubmitReturn", Params("vat-user", vrn, "Content", body)));
            Assert.Equal("E403=DUPLICATE_SUBMISSION", Run(false, "MtdVat.SubmitReturn", Params("vat-user", vrn, "Content", body)));
            Assert.Equal("E403=NOT_FINALISED", Run(false, "MtdVat.SubmitReturn", Params("vat-user", vrn, "Content", body.Replace("24A1", "24A2").Replace("true", "false"))));
            Assert.Contains("\"netVatDue\":120.5", Run(true, "MtdVat.GetReturn", Params("vat-user", vrn, "PeriodKey", "24A1")));
            Assert.Equal("E404=NOT_FOUND", Run(false, "MtdVat.GetReturn", Params("vat-user", vrn, "PeriodKey", "24A2")));

            string obligations = Run(true, "MtdVat.GetObligations", Params("vat-user", vrn, dates));
            // After submitting 24A1, its obligation turns to "F" while 24A2 stays open. The
            // expected due dates fall 1 month and 7 days after each period end.
            Assert.Contains("\"periodKey\":\"24A1\",\"start\":\"2024-01-01\",\"end\":\"2024-03-31\",\"due\":\"2024-05-07\",\"status\":\"F\"", obligations);
            Assert.Contains("\"periodKey\":\"24A2\",\"start\":\"2024-04-01\",\"end\":\"2024-06-30\",\"due\":\"2024-08-07\",\"status\":\"O\"", obligations);
            Assert.Contains("\"originalAmount\":120.5", Run(true, "MtdVat.GetLiabilities", Params("vat-user", vrn, dates)));
            // April to June holds no liability, since only 24A1 was submitted, so the answer is
            // 404. Without DateTo the range is rejected as 400.
            Assert.Equal("E404=NOT_FOUND", Run(false, "MtdVat.GetLiabilities", Params("vat-user", vrn, "DateFrom", "2024-04-01", "DateTo", "2024-06-30")));
            Assert.Equal("E400=INVALID_DATE_RANGE", Run(false, "MtdVat.GetLiabilities", Params("vat-user", vrn, "DateFrom", "2024-04-01")));

            // File.WriteAllText does not create folders, so this line needs vat/123456789 under
            // the test folder to exist after the VAT calls above.
            File.WriteAllText(Path.Combine(folder, "vat", vrn, "payments.json"), "[{\"amount\":120.5,\"received\":\"2024-05-02\"},{\"amount\":9.0,\"received\":\"2023-05-02\"}]");
            string payments = Run(true, "MtdVat.GetPayments", Params("vat-user", vrn, dates));
            Assert.Contains("120.5", payments);
            // The payment received in 2023 lies outside DateFrom..DateTo and must be left out.
            Assert.DoesNotContain("9.0", payments);
            Assert.Equal("E400=VRN_INVALID", Run(false, "MtdVat.GetPayments", Params("vat-user", "12", dates)));
        }

        [Fact]
        public void VatCallWithoutATokenForTheIdentityFails()
        {
            SignIn("someone-else");
            // Only "someone-else" holds a VAT token, so the call for "nobody" fails with 401 and
            // names the identity.
            Assert.StartsWith("E401=No VAT token for nobody", Run(false, "MtdVat.GetObligations", Params("nobody", "123456789", "DateFrom", "2024-01-01", "DateTo", "2024-03-31")));
        }

        [Fact]
        public void DpsAnswersFromNoticesWithTheGatewayTokenKeptEncrypted()
        {
            // Entity "123/AB456" is expected in the folder name with "/" turned into "_". Each
            // notice file is named index_date.xml.
            string notices = Directory.CreateDirectory(Path.Combine(folder, "notices", "123_AB456", "P6")).FullName;
            File.WriteAllText(Path.Combine(notices, "3_2024-04-01.xml"), "<P6>three</P6>");
            File.WriteAllText(Path.Combine(notices, "7_2024-05-01.xml"), "<P6>seven</P6>");

            // Empty FromIndex and FromDate select every notice. The gateway token is then stored
            // in the DpsToken setting, which must not show the password.
            Assert.Equal("S200=2 notices, last index 7", Run(true, "Dps.Query", Dps("dps-user", "secret", "", "")));
            string kept = service.Client.GetSetting("DpsToken", "dps-user");
            Assert.NotEmpty(kept);
            Assert.DoesNotContain("secret", kept);
            // FromIndex 4 skips notice 3. In the next query, FromDate 2024-04-02 drops the notice
            // dated 2024-04-01.
            Assert.Equal("S200=<Notices><P6>seven</P6></Notices>", Run(true, "Dps.Retrieve", Dps("dps-user", "secret", "4", "")));
            Assert.Equal("S200=1 notices, last index 7", Run(true, "Dps.Query", Dps("dps-user", "secret", "", "2024-04-02")));
            // Three calls with the same credentials leave one token file and an unchanged setting,
            // so the token is reused rather than fetched again.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "gateway"), "*.token"));
            Assert.Equal(kept, service.Client.GetSetting("DpsToken", "dps-user"));

            Assert.Equal("E401=Authentication failure", Run(false, "Dps.Query", Dps("dps-user", "wrong", "", "")));
            Assert.Equal("E400=Invalid FromIndex or FromDate", Run(false, "Dps.Query", Dps("dps-user", "secret", "x", "")));

            // A long password with non-ASCII characters is kept whole, so the token is used again.
            string password = "pässwörd" + new string('x', 1000);
            Run(true, "Dps.Query", Dps("dps-long", password, "", ""));
            Run(true, "Dps.Query", Dps("dps-long", password, "", ""));
            // dps-long adds one token file to the one from dps-user. The second long-password call
            // reuses it instead of adding a third.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "gateway"), "*.token").Length);
        }

        [Fact]
        public void UnknownCommandsActionsAndMissingParametersAreAnswered()
        {
            Assert.Equal("Unknown command: Vat.Submit", Run(false, "Vat.Submit"));
            Assert.Equal("Unknown MtdVat action", Run(false, "MtdVat.Submit"));
            Assert.Equal("Unknown Authentication action", Run(false, "Authentication.Login"));
            Assert.Equal("Unknown Dps action", Run(false, "Dps.List"));
            // Entity and DataType are missing here, and the answer is the generic exception text
            // rather than a coded status.
            Assert.StartsWith("Exception escaped during Command execution. ", Run(false, "Dps.Query", "Identity", "dps-user", "Password", "secret"));
        }

        [Fact]
        public void DebugSwitchFilesTurnLoggingOn()
        {
            Run(false, "MtdVat.GetReturn", Params("nobody", "123456789", "PeriodKey", "24A1"));
            Run(false, "Dps.Query", Dps("dps-log", "", "", ""));
            // Both failures are expected to be written to logs under service.DataPath, not under
            // the per-test folder.
            Assert.Contains("GetReturn: E401=No VAT token for nobody", File.ReadAllText(Path.Combine(service.DataPath, "MtdLog.txt")));
            Assert.Contains("DpsQuery: E401=Authentication failure", File.ReadAllText(Path.Combine(service.DataPath, "DpsLog.txt")));
        }

        private void SignIn(string identity)
        {
            // The identity doubles as State, and "code" is the Security value for both calls, so
            // FetchToken matches what GetUrl registered.
            Run(true, "Authentication.GetUrl", "Usage", "VAT", "State", identity, "Security", "code");
            Run(true, "Authentication.FetchToken", "Identity", identity, "Usage", "VAT", "State", identity, "Security", "code");
        }

        private static string[] Params(string identity, string vrn, params string[] more)
        {
            return new[] { "Identity", identity, "VRN", vrn }.Concat(more).ToArray();
        }

        private static string[] Dps(string identity, string password, string fromIndex, string fromDate)
        {
            // An empty FromIndex or FromDate is still sent as a pair; the tests above treat it as
            // "no filter".
            return new[] { "Identity", identity, "Password", password, "Entity", "123/AB456", "DataType", "P6", "FromIndex", fromIndex, "FromDate", fromDate };
        }

        /// <summary>Runs the command with the stand-in's folder as an override, checks Success and returns the text.</summary>
        private string Run(bool success, string command, params string[] pairs)
        {
            var message = new NamedStringsMessage();
            // Override.Folder goes in ahead of the caller's pairs.
            message.NamedStrings.Add(new NamedString { ItemName = "Override.Folder", ItemValue = folder });
            // Pairs are read as name, value; an odd count makes pairs[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                message.NamedStrings.Add(new NamedString { ItemName = pairs[i], ItemValue = pairs[i + 1] });
            }
            SimpleMessage result = service.Client.RunCommand(command, message);
            // The answer text is the assertion message, so a failing check shows what the service
            // replied.
            Assert.True(success == result.Success, result.MessageText);
            return result.MessageText;
        }

        private static int Count(string text, string part)
        {
            // Counts occurrences by the length lost when every match is removed. For example,
            // "O,x,O" with part "O" loses 2 characters, and 2 / 1 gives 2.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        private static int TokenRows(string identity)
        {
            // Connects through the local Unix socket as the current OS user, outside any ambient
            // transaction, and counts the identity's rows in dbo.AuthTokens.
            using (var connection = new NpgsqlConnection($"Host=/var/run/postgresql;Database={ServiceFixture.Database};Username={Environment.UserName};Enlist=false"))
            {
                connection.Open();
                var command = new NpgsqlCommand("SELECT count(*) FROM \"dbo\".\"AuthTokens\" WHERE \"Identity\" = @identity", connection);
                command.Parameters.AddWithValue("identity", identity);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
