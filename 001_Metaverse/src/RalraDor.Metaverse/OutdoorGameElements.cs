/*
 * Holds a fixed, hand-placed waypoint graph for path finding in the outdoor scene, as a static
 * dictionary from node id to PathFinderNode. Each node stores a world position and the ids of its
 * neighbours. Every link in the table is listed in both directions, so the graph can be walked
 * either way.
 */
using RalraDor.Metaverse.FakeUnity;

using System.Collections.Generic;


namespace RalraDor.Metaverse
{
  /// <summary>
  /// Has no instances; its single table is built by the static field initializer the first time the
  /// class is used.
  /// </summary>
  public static class OutdoorGameElements
  {
    /// <summary>
    /// Keys repeat each node's own id, so looking up an id taken from an adjacency list returns
    /// that neighbour. The 25 nodes 0000 to 0024 form chains with dead ends at 0000, 0011 and 0024,
    /// plus loops through 0005, 0006, 0007 and 0014. From 0005, node 0014 is four hops away either
    /// via 0019, 0018 and 0017 or via 0006, 0016 and 0015, and five hops via 0006, 0007, 0012 and
    /// 0013. Neighbour ids are plain strings, so a mistyped id only shows up at lookup time.
    /// </summary>
    public static Dictionary<string, PathFinderNode> PathFinderNodes = new Dictionary<string, PathFinderNode>
    {
      { "0000", new PathFinderNode("0000", position: new Vector3(-336.4452f, 511.0248f, 212.4496f), adjacentsNodesIds: new List<string>{ "0001" }) },
      { "0001", new PathFinderNode("0001", position: new Vector3(-381.3452f, 503.8248f, 161.6496f), adjacentsNodesIds: new List<string>{ "0000", "0002" }) },
      { "0002", new PathFinderNode("0002", position: new Vector3(-443.8452f, 507.4248f, 110.3495f), adjacentsNodesIds: new List<string>{ "0001", "0003" }) },
      { "0003", new PathFinderNode("0003", position: new Vector3(-499.6152f, 500.5248f, 84.58955f), adjacentsNodesIds: new List<string>{ "0002", "0004" }) },
      { "0004", new PathFinderNode("0004", position: new Vector3(-557.0452f, 492.1248f, 35.64955f), adjacentsNodesIds: new List<string>{ "0003", "0005" }) },
      { "0005", new PathFinderNode("0005", position: new Vector3(-584.5452f, 489.1248f, 31.34955f), adjacentsNodesIds: new List<string>{ "0004", "0006", "0019" }) },
      { "0006", new PathFinderNode("0006", position: new Vector3(-652.8952f, 488.9248f, 62.00955f), adjacentsNodesIds: new List<string>{ "0005", "0016", "0007" }) },
      { "0007", new PathFinderNode("0007", position: new Vector3(-707.4452f, 489.4248f, 60.54955f), adjacentsNodesIds: new List<string>{ "0006", "0012", "0008" }) },
      { "0008", new PathFinderNode("0008", position: new Vector3(-735.3452f, 492.5248f, 82.84955f), adjacentsNodesIds: new List<string>{ "0007", "0009" }) },
      { "0009", new PathFinderNode("0009", position: new Vector3(-771.3452f, 492.7249f, 77.24954f), adjacentsNodesIds: new List<string>{ "0008", "0010" }) },
      { "0010", new PathFinderNode("0010", position: new Vector3(-817.6452f, 498.4248f, 82.84955f), adjacentsNodesIds: new List<string>{ "0009", "0011" }) },
      { "0011", new PathFinderNode("0011", position: new Vector3(-843.4452f, 502.8248f, 98.44955f), adjacentsNodesIds: new List<string>{ "0010" }) },
      { "0012", new PathFinderNode("0012", position: new Vector3(-731.6452f, 488.0248f, 40.64955f), adjacentsNodesIds: new List<string>{ "0007", "0013" }) },
      { "0013", new PathFinderNode("0013", position: new Vector3(-726.7452f, 488.3248f, 2.749548f), adjacentsNodesIds: new List<string>{ "0012", "0014" }) },
      { "0014", new PathFinderNode("0014", position: new Vector3(-704.9452f, 488.4248f, -15.25045f), adjacentsNodesIds: new List<string>{ "0013", "0015", "0017", "0020" }) },
      { "0015", new PathFinderNode("0015", position: new Vector3(-693.0452f, 486.5248f, 25.14955f), adjacentsNodesIds: new List<string>{ "0016", "0014" }) },
      { "0016", new PathFinderNode("0016", position: new Vector3(-659.2452f, 486.5248f, 42.34955f), adjacentsNodesIds: new List<string>{ "0006", "0015" }) },
      { "0017", new PathFinderNode("0017", position: new Vector3(-654.4452f, 488.0248f, -32.35045f), adjacentsNodesIds: new List<string>{ "0014", "0018" }) },
      { "0018", new PathFinderNode("0018", position: new Vector3(-638.0452f, 488.4248f, -29.25045f), adjacentsNodesIds: new List<string>{ "0017", "0019" }) },
      { "0019", new PathFinderNode("0019", position: new Vector3(-629.4452f, 488.4248f, 1.849547f), adjacentsNodesIds: new List<string>{ "0018", "0005" }) },
      { "0020", new PathFinderNode("0020", position: new Vector3(-679.1452f, 488.1248f, -56.45045f), adjacentsNodesIds: new List<string>{ "0014", "0021" }) },
      { "0021", new PathFinderNode("0021", position: new Vector3(-658.8452f, 492.0248f, -97.05045f), adjacentsNodesIds: new List<string>{ "0020", "0022" }) },
      { "0022", new PathFinderNode("0022", position: new Vector3(-734.2452f, 490.1448f, -173.8504f), adjacentsNodesIds: new List<string>{ "0021", "0023" }) },
      { "0023", new PathFinderNode("0023", position: new Vector3(-781.5452f, 499.9248f, -227.4505f), adjacentsNodesIds: new List<string>{ "0022", "0024" }) },
      { "0024", new PathFinderNode("0024", position: new Vector3(-789.2452f, 507.6248f, -266.4505f), adjacentsNodesIds: new List<string>{ "0023" }) },
    };
  }
}
