// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IniParser;
using IniParser.Model;

namespace SIMS.Utilities
{
  /// <summary>
  /// The form a password is sent and stored in: Base64 of its SHA-256 hash.
  /// </summary>
  public static partial class Encrypt64
  {
    public static string EncryptPassword( string password )
    {
      return Convert.ToBase64String( SHA256.HashData( Encoding.UTF8.GetBytes( password ) ) );
    }
  }

  /// <summary>
  /// An ini file; a missing section or key reads as an empty string.
  /// </summary>
  public partial class INIFile
  {
    public string path;

    public INIFile( string path )
    {
      this.path = path;
    }

    /// <summary>
    /// The named ini file beside the library, CONNECT.INI when no name is given.
    /// </summary>
    public static string ResolveCorrectLocalINIFile( string fileName )
    {
      return Path.Combine( Path.GetDirectoryName( typeof( INIFile ).Assembly.Location ), fileName == "" ? "CONNECT.INI" : fileName );
    }

    public string Read( string section, string key )
    {
      if( !File.Exists( path ) )
        return "";
      return parser().ReadFile( path )[section]?[key] ?? "";
    }

    public void Write( string section, string key, string value )
    {
      FileIniDataParser parser = INIFile.parser();
      IniData data = File.Exists( path ) ? parser.ReadFile( path ) : new IniData();
      data.Sections.AddSection( section );
      data[section][key] = value;
      parser.WriteFile( path, data );
    }

    private static FileIniDataParser parser()
    {
      return new FileIniDataParser { Parser = { Configuration = { AllowDuplicateKeys = true, AllowDuplicateSections = true } } };
    }
  }

  /// <summary>
  /// The databases that the connection ini file lists; Login builds one and reads nothing from it.
  /// </summary>
  public partial class ConnectINIDatabases
  {
  }
}
