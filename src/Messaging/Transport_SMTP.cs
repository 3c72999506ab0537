/*
 * Sends mail over SMTP using stored settings for server, port, credentials and SSL. SendMessage
 * opens a new SmtpClient for each message from the current settings and disposes it after sending
 * or failing. Test sends one message using settings passed in. Both report failure as * followed
 * by the chained exception messages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace Pegasus.Scheduler.Messaging
{
  public class Transport_SMTP : ITransport, IDisposable
  {
    private const string SettingGroup = "SMTP";
    private const string SettingItemServerName = "ServerName";
    private const string SettingItemPort = "Port";
    private const string SettingItemUserName = "UserName";
    private const string SettingItemPassword = "Password";
    private const string SettingItemSSL = "SSL";

    /// <summary>
    /// Set by MakeClient and cleared by DestroyClient, so it exists only for the length of one
    /// send.
    /// </summary>
    private SmtpClient client = null;

    /// <summary>
    /// Settings are re-read on each call, so a change applies to the next message. An empty server
    /// name throws, and a missing or non-numeric port makes Int32.Parse throw. SSL is on only when
    /// the setting is exactly "1", and credentials are set only when a user name is given.
    /// </summary>
    public bool MakeClient()
    {
      string settingsServerName = SettingsManager.GetSetting(SettingGroup, SettingItemServerName);
      if (String.IsNullOrEmpty(settingsServerName))
      {
        throw new Exception("No email server defined.");
      }
      int settingsPort = Int32.Parse(SettingsManager.GetSetting(SettingGroup, SettingItemPort));
      string settingsUserName = SettingsManager.GetSetting(SettingGroup, SettingItemUserName);
      string settingsPassword = SettingsManager.GetSetting(SettingGroup, SettingItemPassword);
      bool settingsSSL = SettingsManager.GetSetting(SettingGroup, SettingItemSSL) == "1";
      client = new SmtpClient(settingsServerName, settingsPort);
      client.EnableSsl = settingsSSL;
      client.UseDefaultCredentials = false;
      if (!String.IsNullOrEmpty(settingsUserName))
      {
        client.Credentials = new NetworkCredential(settingsUserName, settingsPassword);
      }
      return client != null;
    }

    public bool DestroyClient()
    {
      if (client != null)
      {
        client.Dispose();
        client = null;
      }
      return true;
    }
 
    /// <summary>
    /// Returns an empty string on success. If connecting or sending throws, the client is destroyed
    /// and the result is * plus each exception's message, outer first.
    /// </summary>
    public string SendMessage(string senderAddress, string senderDisplay, string recipientsTo, string recipientsCC, string subject, string body, string priority, List<SMTPAttach> attachments)
    {
      var meancrap = string.Empty; 

      using (var mail = new MailMessage())
      using (mail.Attachments) // Mono's MailMessage.Dispose leaves the attachments' files open
      {
        MessageUtilities.PrepareMessage(senderAddress, senderDisplay, recipientsTo, recipientsCC, subject, body, priority, attachments, mail);
        try
        {
          if (MakeClient())
          {
            client.Send(mail);
            DestroyClient();
          }
        }
        catch (Exception ex)
        {
          DestroyClient();
          meancrap = "*";

          for (Exception x = ex; x != null; x = x.InnerException)
          {
            meancrap += x.Message + (x.Message.EndsWith(".") ? " " : ". ");
          }
        }
      }

      return meancrap;
    }

    /// <summary>
    /// Uses the dictionary instead of stored settings. SSL is parsed here with Boolean.Parse, so it
    /// needs "true" or "false" rather than "1". Port and SSL are parsed outside the try, so bad
    /// values throw to the caller instead of returning *. Returns "1" on success.
    /// </summary>
    public string Test(string senderAddress, string senderDisplay, string subject, string recipient, string body, Dictionary<string, string> settings)
    {
      string meancrap = "1";

      string serverName = settings[Transport_SMTP.SettingItemServerName];
      int port = Int32.Parse(settings[Transport_SMTP.SettingItemPort]);
      string userName = settings[Transport_SMTP.SettingItemUserName];
      string password = settings[Transport_SMTP.SettingItemPassword];
      bool ssl = Boolean.Parse(settings[Transport_SMTP.SettingItemSSL]);

      try
      {
        if (String.IsNullOrEmpty(serverName))
        {
          throw new Exception("No email server defined.");
        }

        using (SmtpClient client = new SmtpClient(serverName, port))
        {
          client.EnableSsl = ssl;
          client.UseDefaultCredentials = false;
          if (!String.IsNullOrEmpty(userName))
          {
            client.Credentials = new NetworkCredential(userName, password);
          }
        
          using (var mail = new MailMessage())
          {
            MessageUtilities.PrepareMessage(senderAddress, senderDisplay, recipient, null, subject, body, null, null, mail);
            client.Send(mail);
          }
        }
      }
      catch (Exception e)
      {

        meancrap = "*";

          for (Exception x = e; x != null; x = x.InnerException)
          {
            meancrap += x.Message + (x.Message.EndsWith(".") ? " " : ". ");
          }

      }
      return meancrap;
    }

    /// <summary>
    /// Disposing releases any client left over from an unfinished send.
    /// </summary>
    void IDisposable.Dispose()
    {
      DestroyClient();
    }

    public void Reset()
    {
      DestroyClient();
    }
  }
}
