// Stand-in for the school MIS client library (SIMS .net); see README.md, "Stand-ins".

namespace SIMS.Entities
{
  public partial class Cohabitee
  {
    /// <summary>
    /// A cohabitee is known by its residence at the address.
    /// </summary>
    public int ID
    {
      get { return ResidenceId; }
    }
  }
}
