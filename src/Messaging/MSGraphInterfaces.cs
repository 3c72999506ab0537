/*
 * Holds the token-response shape and small HTTP helpers used by the Graph transport. Each helper
 * makes one request on its own HttpClient and always returns a string: the response body, whether
 * or not the status code was a success, or else the exception's message. Callers therefore have to
 * judge success from the text itself.
 */
using Newtonsoft.Json;
using Pegasus.Scheduler.Messaging;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Pegasus.Scheduler.Messaging
{
  /// <summary>
  /// Json.NET fills this from the token endpoint's JSON; its default case-insensitive matching maps
  /// fields such as access_token and expires_in onto these names.
  /// </summary>
  internal class OAuth2TokenResponse
  {
    public string Token_type { get; set; }
    public string Scope { get; set; }
    public int Expires_in { get; set; }
    public int Ext_expires_in { get; set; }
    public string Access_token { get; set; }
    public string Refresh_token { get; set; }
    public string Id_token { get; set; }
  }

  internal static class RestHelpers
  {
    /// <summary>
    /// Posts form-encoded data without authentication, as the token request needs.
    /// </summary>
    internal static async Task<string> PostToHttp(string url, FormUrlEncodedContent content)
    {
      using (var httpClient = new HttpClient())
      {

        try
        {
          var response = await httpClient.PostAsync(url, content).ConfigureAwait(false);

          if (!response.IsSuccessStatusCode)
          {
            response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            return await response.Content.ReadAsStringAsync();
          } 
        
          return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
          return (ex.Message);
        }
      }
    }
 
   /// <summary>
   /// Posts a body with a Bearer token and asks for JSON; an error body from the server comes back
   /// the same way as a success body.
   /// </summary>
   internal static async Task<string> PostToHttp(string url, StringContent content, string accessToken)
    {
      using (var httpClient = new HttpClient())
      {
        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
          var response = await httpClient.PostAsync(url, content).ConfigureAwait(false); 
        
          if (!response.IsSuccessStatusCode)
          {
            response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            return await response.Content.ReadAsStringAsync();
          }

          return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
          return (ex.Message);
        }
      }
    }
  
    /// <summary>
    /// Gets a URL with a Bearer token and accepts JSON; a network failure returns the exception
    /// message, which is not JSON.
    /// </summary>
    internal static async Task<string> GetFromHttp(string url, string accessToken)
    {
      using (var httpClient = new HttpClient())
      {
        try {
          httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken); 
          httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
          var response = await httpClient.GetAsync(url).ConfigureAwait(false)
  ;

          if (!response.IsSuccessStatusCode)
          {
            response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            return await response.Content.ReadAsStringAsync();
          }

          return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
          return (ex.Message);
        }
      }
    }

  }
}
