/*
 * Sends mail through Microsoft Graph using an app-only client-credentials token. The token and the
 * cache mapping sender addresses to user ids are static, so every instance shares them until
 * Reset. SendMessage gets or renews the token, resolves the sender to a Graph user id, and posts
 * the prepared message to that user's sendMail endpoint. Test does the same with settings passed
 * in and a fresh token. Failures come back as text starting with *; success is an empty string, or
 * "1" from Test.
 */
using Newtonsoft.Json;
using Pegasus.Scheduler.Messaging;
using System;
using System.Collections.Concurrent; 
using System.Collections.Generic; 
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;

namespace Pegasus.Scheduler.Messaging
{
  public class Transport_MSGraph : ITransport, IDisposable
  {
    private const string SettingGroup = "MSGraph";
    private const string SettingItemTenantId = "TenantId";
    private const string SettingItemAppId = "AppId";
    private const string SettingItemClientSecret = "ClientSecret";
    private const string SettingItemEndpoint = "Endpoint";

    private const string TokenURLTemplate = "https://login.microsoftonline.com/{tenant}/oauth2/v2.0/token";
    private const string GraphEmailToUserURLTemplate = "https://graph.microsoft.com/v1.0/users?$filter=mail eq '{fromAddress}' or proxyAddresses/any(c:c eq 'smtp:{fromAddress}')";
    private const string GraphSendMailAsOtherURLTemplate = "https://graph.microsoft.com/v1.0/users/{graphUserId}/sendMail";
    private const string Scopes = "https://graph.microsoft.com/.default";

    /// <summary>
    /// Keys are lowercased sender addresses; only successful lookups are stored, so an unknown
    /// sender is queried again on every send.
    /// </summary>
    private static ConcurrentDictionary<string, string> senderToUserIdLookup = new ConcurrentDictionary<string, string>();

    private static string token = null;
    private static DateTime? token_expiry = null;

    /// <summary>
    /// Reuses the cached token until 60 seconds or less remain: a token issued with Expires_in 3600
    /// is renewed on the first call after 59 minutes. A missing tenant, app id or secret throws. A
    /// token response without an access token leaves token null, so this returns false.
    /// </summary>
    public bool ObtainTokenIfRequired()
    {
      double secondsRemaining = -1; // If never set up, we need to create one
      if (token_expiry != null) secondsRemaining = token_expiry.Value.Subtract(DateTime.UtcNow).TotalSeconds;
      if (token == null || secondsRemaining <= 60) // 1 minute or less left, so get a new one
      {
        string settingsTenantId = SettingsManager.GetSetting(SettingGroup, SettingItemTenantId);
        if (String.IsNullOrEmpty(settingsTenantId))
        {
          throw new Exception("No email tenant defined.");
        }
        string settingsAppId = SettingsManager.GetSetting(SettingGroup, SettingItemAppId);
        if (String.IsNullOrEmpty(settingsAppId))
        {
          throw new Exception("No email App Id defined.");
        }
        string settingsClientSecret = SettingsManager.GetSetting(SettingGroup, SettingItemClientSecret);
        if (String.IsNullOrEmpty(settingsClientSecret))
        {
          throw new Exception("No email client secret defined.");
        }
        OAuth2TokenResponse response = GetTokenFromEntra(settingsTenantId, settingsAppId, settingsClientSecret);
        token = response.Access_token;
        token_expiry = DateTime.UtcNow.AddSeconds(response.Expires_in);
      }
      return token != null;
    }

    /// <summary>
    /// Returns the Graph user id for a sender, or null when it is neither cached nor found, because
    /// TryGetValue overwrites the initial value with null on a miss. tempToken lets Test look up
    /// the sender with its own token instead of the cached one.
    /// </summary>
    public string ConvertToUserId(string fromAddress, string tempToken = null)
    {
      string userId = fromAddress;

      if (!senderToUserIdLookup.TryGetValue(fromAddress.ToLowerInvariant(), out userId))
      {
        // Single quotes are doubled so the address stays one literal inside the OData filter,
        // which matches either the mail field or an smtp: proxy address.
        string lookupUrl = Address(GraphEmailToUserURLTemplate).Replace("{fromAddress}", fromAddress.Replace("'", "''"));

        var lookedup = RestHelpers.GetFromHttp(lookupUrl, tempToken ?? token).GetAwaiter().GetResult();
        if (!String.IsNullOrWhiteSpace(lookedup))
        {
          var deserialized = JsonConvert.DeserializeObject<GraphUsersResponse>(lookedup);
          if (deserialized != null && deserialized.Users != null && deserialized.Users.Length >= 1)
          {
            // If several users match, the first one returned is used.
            userId = deserialized.Users[0].id;
            senderToUserIdLookup.TryAdd(fromAddress.ToLowerInvariant(), userId);
          }
        }
      }
      return userId;
    }

    /// <summary>
    /// Requests a client-credentials token for the .default Graph scope and deserializes the reply
    /// as it stands. A reply that is not JSON, such as a network error message, makes
    /// deserialization throw.
    /// </summary>
    private static OAuth2TokenResponse GetTokenFromEntra(string settingsTenantId, string settingsAppId, string settingsClientSecret)
    {
      string token_url = Address(TokenURLTemplate).Replace("{tenant}", settingsTenantId);
      var content = new FormUrlEncodedContent(new[]
      {
        new KeyValuePair<string, string>("client_id", settingsAppId),
        new KeyValuePair<string, string>("scope", Scopes),
        new KeyValuePair<string, string>("client_secret", settingsClientSecret),
        new KeyValuePair<string, string>("grant_type", "client_credentials"),
      });
      var result = RestHelpers.PostToHttp(token_url, content).GetAwaiter().GetResult();

      return JsonConvert.DeserializeObject<OAuth2TokenResponse>(result);
    }

    /// <summary>
    /// The message is built as a MailMessage and turned into the request body by MessageUtilities.
    /// Returns empty on success, *Unknown From Email Address when the sender has no Graph user, or
    /// * followed by Graph's error message when the reply contains an error property.
    /// </summary>
    public string SendMessage(string senderAddress, string senderDisplay, string recipientsTo, string recipientsCC, string subject, string body, string priority, List<SMTPAttach> attachments)
    {
      var responseContent = "";

      using (var mail = new MailMessage())
      using (mail.Attachments) // Mono's MailMessage.Dispose leaves the attachments' files open
      {
        MessageUtilities.PrepareMessage(senderAddress, senderDisplay, recipientsTo, recipientsCC, subject, body, priority, attachments, mail);
        try
        {
          if (ObtainTokenIfRequired()) 
          {
            var content = MessageUtilities.ConvertMessageToBase64(mail);
            var graphUserId = ConvertToUserId(senderAddress);
            if (graphUserId == null)
            {
              return "*Unknown From Email Address";
            }
            string uri = Address(GraphSendMailAsOtherURLTemplate).Replace("{graphUserId}", graphUserId);
            var postResult = RestHelpers.PostToHttp(uri, content, token).Result;
            if (postResult.Contains("\"error\""))
            {
              responseContent = "*" + GetErrorFromPostResult(postResult);
            }
          }
          else
          {
            responseContent = "*Unable to authenticate. Are the settings correct?";
          }
        }
        catch (Exception ex)
        {
          responseContent = "*";
          // Joins the messages of the exception and each inner one, each ending in a period and a
          // space: an outer "Send failed" with an inner "Timeout." gives "*Send failed. Timeout.
          // ".
          for (Exception x = ex; x != null; x = x.InnerException)
          {
            responseContent += x.Message + (x.Message.EndsWith(".") ? " " : ". ");
          }
        }
      }
      return responseContent;
    }
 
    /// <summary>
    /// Takes the tenant, app id and secret from the dictionary, and neither caches nor reuses the
    /// token it gets. The sender lookup still fills the shared cache, and Address still reads the
    /// stored Endpoint setting. Returns "1" on success.
    /// </summary>
    public string Test(string senderAddress, string senderDisplay, string subject, string recipient, string body, Dictionary<string, string> settings)
    {
      var responseContent = "1";

      string tenantId = settings[Transport_MSGraph.SettingItemTenantId];
      string appId = settings[Transport_MSGraph.SettingItemAppId];
      string secret = settings[Transport_MSGraph.SettingItemClientSecret];

      var token = GetTokenFromEntra(tenantId, appId, secret).Access_token;

      if (token == null)
      {
        return "*Unable to authenticate. Are the settings correct?";
      }

      using (var mail = new MailMessage())
      {
        MessageUtilities.PrepareMessage(senderAddress, senderDisplay, recipient, null, subject, body, null, null, mail);
        try
        {
          var content = MessageUtilities.ConvertMessageToBase64(mail);
          var graphUserId = ConvertToUserId(senderAddress, tempToken: token);
          if (graphUserId == null)
          {
            return "*Unknown From Email Address.";
          }
          string uri = Address(GraphSendMailAsOtherURLTemplate).Replace("{graphUserId}", graphUserId);
          var postResult = RestHelpers.PostToHttp(uri, content, token).Result;
          if (postResult.Contains("\"error\""))
          {
            responseContent = "*" + GetErrorFromPostResult(postResult);
          }
        }
        catch (Exception ex)
        {
          responseContent = "*";
          for (Exception x = ex; x != null; x = x.InnerException)
          {
            responseContent += x.Message + (x.Message.EndsWith(".") ? " " : ". ");
          }
        }
      }
      return responseContent;
    }

    // The Endpoint setting, when given, replaces both fixed hosts (sign-in and Graph).
    private static string Address(string template)
    {
      // The setting is re-read on every call; an Endpoint value replaces only the host part of
      // each template and keeps the path after it.
      string endpoint = SettingsManager.GetSetting(SettingGroup, SettingItemEndpoint);
      return String.IsNullOrEmpty(endpoint) ? template : template.Replace("https://login.microsoftonline.com", endpoint).Replace("https://graph.microsoft.com", endpoint);
    }

    /// <summary>
    /// Reads error.message from Graph's error JSON; it is called only when the reply text contains
    /// "error".
    /// </summary>
    private string GetErrorFromPostResult(string postResult)
    {
      return JsonConvert.DeserializeObject<GraphSendMailErrorResponse>(postResult).error.message;
    }

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// Clears the static token and the sender cache for every instance, which forces a new token
    /// and fresh lookups on the next send.
    /// </summary>
    public void Reset()
    {
      token_expiry = null;
      token = null;
      senderToUserIdLookup.Clear();
    }
  }

  /// <summary>
  /// Shape of a Graph users query reply; only the ids in the value array are read here.
  /// </summary>
  public class GraphUsersResponse
  {
    public string odatacontext { get; set; }

    [JsonProperty("value")]
    public User[] Users { get; set; }

    public class User
    {
      public string[] businessPhones { get; set; }
      public string displayName { get; set; }
      public string givenName { get; set; }
      public object jobTitle { get; set; }
      public string mail { get; set; }
      public object mobilePhone { get; set; }
      public object officeLocation { get; set; }
      public string preferredLanguage { get; set; }
      public string surname { get; set; }
      public string userPrincipalName { get; set; }
      public string id { get; set; }
    }
  }
}
