// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".
using System;
using SIMS.Entities;

namespace SIMS.Entities
{
  public enum UserMessageEventEnum { err, warning, info }

  /// <summary>
  /// A message the MIS gives its user, such as the reason a save failed.
  /// </summary>
  public partial class UserMessageEventArgs : EventArgs
  {
    public UserMessageEventArgs( UserMessageEventEnum messageType, string message )
    {
      MessageType = messageType;
      Message = message;
    }

    public UserMessageEventEnum MessageType { get; }
    public string Message { get; }
  }

  public delegate void UserMessageHandler( object sender, UserMessageEventArgs args );

  public static partial class Cache
  {
    /// <summary>
    /// Raised with each message for the user.
    /// </summary>
    public static event UserMessageHandler ShowUserMessage;

    internal static void RaiseUserMessage( UserMessageEventEnum type, string message )
    {
      ShowUserMessage?.Invoke( null, new UserMessageEventArgs( type, message ) );
    }
  }

  /// <summary>
  /// The MIS's lookup lists, read from the lookup table when first used after Populate.
  /// </summary>
  public partial class LookupCache
  {
    public static bool Initialised { get; protected set; }

    public static EntityCollection<Gender> Genders { get { return LookupStore.Get<Gender>(); } }
    public static EntityCollection<Title> Titles { get { return LookupStore.Get<Title>(); } }
    public static EntityCollection<Country> Countries { get { return LookupStore.Get<Country>(); } }
  }

  /// <summary>
  /// The lookups of people's addresses, telephones and e-mails.
  /// </summary>
  public partial class PersonCache
  {
    public static EntityCollection<AddressType> AddressTypes { get { return LookupStore.Get<AddressType>(); } }
    public static EntityCollection<TelephoneLocation> TelephoneLocations { get { return LookupStore.Get<TelephoneLocation>(); } }
    public static EntityCollection<TelephoneDevice> TelephoneDevices { get { return LookupStore.Get<TelephoneDevice>(); } }
  }
}

namespace SIMS.Processes
{
  /// <summary>
  /// Loads the lookup lists: Populate and Repopulate make the next use read them again.
  /// </summary>
  public partial class LookupCache : SIMS.Entities.LookupCache
  {
    public static void Populate()
    {
      LookupStore.Clear();
      Initialised = true;
    }

    public static void Repopulate()
    {
      Populate();
    }
  }
}
