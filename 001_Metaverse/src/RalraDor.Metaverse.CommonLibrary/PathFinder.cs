/*
 * Finds routes through a graph of nodes keyed by ID, where each node lists its neighbours' IDs.
 * GetPathFomNodeToNode walks repeatedly from the start, steering away from choices recorded as
 * failing, and collects every walk that reaches the end. It returns the shortest one and caches it
 * per start-end pair. GetBoundaryNodes lists dead-end nodes. Every ID in a neighbour list must
 * also be a key of the constructor's dictionary, or the indexer throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PathFinder
    {
        /// <summary>
        /// Shared with the caller rather than copied, so later edits to that dictionary change the
        /// graph the finder sees.
        /// </summary>
        private Dictionary<string, PathFinderNode> _nodes;
        /// <summary>
        /// Keyed "start-end" and holding the best path found for each pair. Entries are only ever
        /// added, so graph changes do not reach pairs already cached.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> _cachePath = new ConcurrentDictionary<string, List<string>>();

        
        public PathFinder(Dictionary<string, PathFinderNode> nodesDict)
        {
            _nodes = nodesDict;
        }

        
        /// <summary>
        /// Boundary nodes are those with exactly one neighbour; nodes with none are not included.
        /// </summary>
        public List<PathFinderNode> GetBoundaryNodes()
        {
            List<PathFinderNode> nodes = new List<PathFinderNode>();
            foreach (PathFinderNode node in _nodes.Values)
            {
                if (node.ConnectedNodesIds.Count == 1)
                    nodes.Add(node);
            }
            return nodes;
        }

        
        /// <summary>
        /// Every step of every walk counts toward maxAttemps, so the search stops after that many
        /// steps in total or once every edge leaving the start is marked failing. Example: S links
        /// [A, B], and A and B each link [S, E]. Walk one leaves S for B (a two-link start tries
        /// its second neighbour first), then reaches E, giving S, B, E and marking "+S:B". Walk two
        /// goes S, A, E and marks "+S:A". With both edges of S failing, the loop exits and returns
        /// the first shortest path, S, B, E.
        /// </summary>
        public bool GetPathFomNodeToNode(PathFinderNode startNode, PathFinderNode endNode, out List<string> path, int maxAttemps = 1000)
        {
            string strIndex = string.Format("{0}-{1}", startNode.NodeId, endNode.NodeId);
            // Cached results are copied so callers cannot alter the stored list.
            if(_cachePath.ContainsKey(strIndex))
            {
                bool found = _cachePath.TryGetValue(strIndex, out List<string> res);
                path = new List<string>(res);
                if (found)
                    return true;
            }
            

            if (startNode.NodeId == endNode.NodeId)
            {
                path = new List<string>(new[] { startNode.NodeId });
                return true;
            }

            // Route keys are built from "+node:next" pieces chosen at the start and at junctions.
            // A key in this set is never taken again, which pushes each new walk down a different
            // branch.
            HashSet<string> failingPathIndex = new HashSet<string>();
            List<List<string>> foundPaths = new List<List<string>>();
            int attempts = 0;
            bool exit = false;
            while (attempts < maxAttemps && !exit)
            {
                string currentNodeId = startNode.NodeId;
                string currentPathIndex = "";
                string prevNodeDepartId = "";
                List<string> currentPath = new List<string>();
                HashSet<string> alreadyVisitedNodesIds = new HashSet<string>();
                while (currentNodeId != endNode.NodeId && attempts < maxAttemps)
                {
                    // Whenever the walk stands on the start node, the search ends for good if
                    // every edge out of the start is already in failingPathIndex.
                    if (currentNodeId == startNode.NodeId)
                    {
                        bool exitWhile = false;
                        foreach (string nodeId in _nodes[currentNodeId].ConnectedNodesIds)
                        {
                            if (!failingPathIndex.Contains($"+{currentNodeId}:{nodeId}"))
                            {
                                exitWhile = true;
                                break;
                            }
                        }
                        if (!exitWhile)
                        {
                            exit = true;
                            break;
                        }
                    }
                    string oldCurrentNode = currentNodeId;
                    attempts++;
                    currentPath.Add(currentNodeId);
                    alreadyVisitedNodesIds.Add(currentNodeId);
                    // A one-link node other than the start is a dead end: the walk is discarded,
                    // its route key is marked failing, and a new walk begins from the start. A
                    // one-link start simply moves to its only neighbour.
                    if (_nodes[currentNodeId].ConnectedNodesIds.Count == 1)
                    {
                        if (currentNodeId != startNode.NodeId)
                        {
                            currentNodeId = startNode.NodeId;
                            currentPath = new List<string>();
                            alreadyVisitedNodesIds = new HashSet<string>();
                            failingPathIndex.Add(currentPathIndex);
                            currentPathIndex = "";
                        }
                        else
                        {
                            prevNodeDepartId = oldCurrentNode;
                            currentNodeId = _nodes[currentNodeId].ConnectedNodesIds[0];
                        }
                    }
                    else if (_nodes[currentNodeId].ConnectedNodesIds.Count == 2)
                    {
                        // At a two-link node the walk goes to the second neighbour when the first
                        // is where it came from. At the start, it also goes to the second
                        // neighbour when that edge is neither failing nor visited. Otherwise it
                        // takes the first neighbour if unvisited, or else abandons the walk.
                        if (_nodes[currentNodeId].ConnectedNodesIds[0] == prevNodeDepartId || (currentNodeId == startNode.NodeId && !failingPathIndex.Contains($"+{currentNodeId}:{_nodes[currentNodeId].ConnectedNodesIds[1]}") && !alreadyVisitedNodesIds.Contains(_nodes[currentNodeId].ConnectedNodesIds[1])))
                        {
                            if (currentNodeId == startNode.NodeId)
                                currentPathIndex = $"+{currentNodeId}:{_nodes[currentNodeId].ConnectedNodesIds[1]}";
                            currentNodeId = _nodes[currentNodeId].ConnectedNodesIds[1];
                        }
                        else if (!alreadyVisitedNodesIds.Contains(_nodes[currentNodeId].ConnectedNodesIds[0]))
                        {
                            if (currentNodeId == startNode.NodeId)
                                currentPathIndex = $"+{currentNodeId}:{_nodes[currentNodeId].ConnectedNodesIds[0]}";
                            currentNodeId = _nodes[currentNodeId].ConnectedNodesIds[0];
                        }
                        else
                        {
                            currentNodeId = startNode.NodeId;
                            currentPath = new List<string>();
                            alreadyVisitedNodesIds = new HashSet<string>();
                            failingPathIndex.Add(currentPathIndex);
                            currentPathIndex = "";
                            continue;
                        }

                        prevNodeDepartId = oldCurrentNode;
                    }
                    else
                    {
                        // Any other neighbour count, zero included, is treated as a junction. The
                        // walk takes the first neighbour that is unvisited and whose extended
                        // route key is not failing; if none qualifies, it marks the key failing
                        // and restarts.
                        bool exitwhile = false;
                        foreach (string nodeId in _nodes[currentNodeId].ConnectedNodesIds)
                        {
                            string tmpIndex = currentPathIndex + $"+{currentNodeId}:{nodeId}";
                            if (!alreadyVisitedNodesIds.Contains(nodeId) && !failingPathIndex.Contains(tmpIndex))
                            {
                                currentPathIndex = tmpIndex;
                                currentNodeId = nodeId;
                                prevNodeDepartId = oldCurrentNode;
                                exitwhile = true;
                                break;
                            }
                        }
                        if (exitwhile)
                        {
                            continue;
                        }
                        currentNodeId = startNode.NodeId;
                        currentPath = new List<string>();
                        alreadyVisitedNodesIds = new HashSet<string>();
                        failingPathIndex.Add(currentPathIndex);
                        currentPathIndex = "";
                    }
                }

                // A completed walk is stored and its route key is marked failing too, so the next
                // walk must differ at some start or junction choice.
                if (currentNodeId == endNode.NodeId)
                {
                    currentPath.Add(currentNodeId);
                    foundPaths.Add(currentPath);
                    currentNodeId = startNode.NodeId;
                    currentPath = new List<string>();
                    alreadyVisitedNodesIds = new HashSet<string>();
                    failingPathIndex.Add(currentPathIndex);
                    currentPathIndex = "";
                }
            }

            if (foundPaths.Count == 0)
            {
                path = new List<string>();
                return false;
            }
            int min = int.MaxValue;
            int minIndex = -1;
            // Strict less-than keeps the earliest of equally short paths. Length counts nodes,
            // both ends included.
            for (int i = 0; i < foundPaths.Count; i++)
            {
                if (foundPaths[i].Count < min)
                {
                    minIndex = i;
                    min = foundPaths[i].Count;
                }
            }
            _cachePath.TryAdd(strIndex, foundPaths[minIndex]);
            path = new List<string>(foundPaths[minIndex]);
            return true;
        }
    }

    
    public class PathFinderNode
    {
        
        public string NodeId { get; private set; }
        public FakeUnity.Vector3 Position { get; private set; }
        public List<string> ConnectedNodesIds;
        
        /// <summary>
        /// The neighbour list is stored as given, not copied.
        /// </summary>
        public PathFinderNode(string nodeId, FakeUnity.Vector3 position, List<string> adjacentsNodesIds)
        {
            NodeId = nodeId;
            Position = position;
            ConnectedNodesIds = adjacentsNodesIds;
        }
        public override string ToString()
        {
            // Neighbour IDs are joined with a leading comma, so [a, b] prints as ",a,b".
            return $"<PathFinderNode>[Id:{NodeId}; Position:{Position.ToString()}; ConnectedNodesIds:{ConnectedNodesIds.Aggregate(string.Empty, (i, j) => i + "," + j)}]";
        }
    }
}
