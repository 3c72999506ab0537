/*
 * Reads Pegasus Opera settings from the local machine registry. The key is chosen by variant name
 * (VFP, SQL, VFP3 or SQL3), and a setting is taken from the Server key first and from the Client
 * key only if that gives nothing. The system folder is built from one of these settings.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Pegasus.Scheduler
{
  internal static class Opera
  {
    /// <summary>
    /// Any other variant gives an empty string, so every lookup built on it fails and yields an
    /// empty value.
    /// </summary>
    private static string GetVariantRegistryBaseClient(string variant)
    {
      if (variant == "VFP")
        return "HKEY_LOCAL_MACHINE\\SOFTWARE\\Pegasus\\Client VFP";
      else if (variant == "SQL")
        return "HKEY_LOCAL_MACHINE\\SOFTWARE\\Pegasus\\Client SQL";
      else if (variant == "VFP3")
        return "HKEY_LOCAL_MACHINE\\SOFTWARE\\Pegasus\\O3 Client VFP";
      else if (variant == "SQL3")
        return "HKEY_LOCAL_MACHINE\\SOFTWARE\\Pegasus\\O3 Client SQL";
      else
        return string.Empty;
    }

    /// <summary>
    /// Example: variant SQL3 gives Pegasus\O3 Server SQL.
    /// </summary>
    private static string GetVariantRegistryBaseServer(string variant)
    {
      return GetVariantRegistryBaseClient(variant).Replace("Client", "Server");
    }

    public static string GetOperaRegistrySetting(string variant, string setting)
    {
      string val = string.Empty;

      // First try with a server variant, not all client variants will have a server settings to check
      try
      {
        // A missing key makes GetValue return null, so ToString throws and the empty catch leaves
        // val empty.
        val = Registry.GetValue(GetVariantRegistryBaseServer(variant) + "\\System", setting, string.Empty).ToString();
      }
      catch
      {
      }
    
      // If not found in Server Settings then check client ones too
      if (val == string.Empty)
      {
        try
        {
          val = Registry.GetValue(GetVariantRegistryBaseClient(variant) + "\\System", setting, string.Empty).ToString();
        }
        catch
        {
        }
      }

      return val;
    }

    public static string GetOperaSystemFolder(string variant)
    {
      // An empty setting gives the relative path system.
      string dynamicFolder = GetOperaRegistrySetting(variant, "PathToServerDynamic");
      return Path.Combine(dynamicFolder, "system");
    }
  }
}
