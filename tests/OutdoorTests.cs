using System.Collections.Generic;
using RalraDor.Metaverse;
using RalraDor.Metaverse.CommonLibrary;
using Xunit;
using Vector3 = RalraDor.Metaverse.FakeUnity.Vector3;

namespace RalraDor.Tests
{
    public class OutdoorTests
    {
        [Fact]
        public void PathFinderFindsTheShortestPathOverTheOutdoorNodesAndNoneBetweenUnconnectedNodes()
        {
            Dictionary<string, PathFinderNode> nodes = OutdoorGameElements.PathFinderNodes;
            Assert.True(new PathFinder(nodes).GetPathFomNodeToNode(nodes["0010"], nodes["0021"], out List<string> path));
            Assert.Equal(new[] { "0010", "0009", "0008", "0007", "0012", "0013", "0014", "0020", "0021" }, path);

            var islands = new Dictionary<string, PathFinderNode>
            {
                { "a", new PathFinderNode("a", Vector3.zero, new List<string> { "b" }) },
                { "b", new PathFinderNode("b", Vector3.zero, new List<string> { "a" }) },
                { "c", new PathFinderNode("c", Vector3.zero, new List<string> { "d" }) },
                { "d", new PathFinderNode("d", Vector3.zero, new List<string> { "c" }) },
            };
            Assert.False(new PathFinder(islands).GetPathFomNodeToNode(islands["a"], islands["d"], out path));
            Assert.Empty(path);
        }
    }
}
