/*
 * Scan state with a collect counter; FirstCollect holds when CollectNo is 1.
 */
namespace Zaldalor.PLC.Support {
  public class MapScan : Foco {
    public long CollectNo {get;internal set;}
    public bool FirstCollect
    {
      get { return 1 == CollectNo; }
    }
    public int CollectTime { get; set; }
  }
}
