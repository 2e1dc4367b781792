using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// Contains a set of nodes -- each node containing a T value.  
    /// They are interconnected via an pseudo-passive algorithm for finding dependencies
    /// You specify the edges/child links by calling DefineEdge
    /// 
    /// Example: You have a list of "songs" and "playlists" where the "playlists" are essentually a list of "songs"
    /// you would populate the graph by creating a song node for each song, and then for each playlist create a node and call   
    ///     DefineNode(playlist).PointTo( DefineNode(song1), DefineNode(song2), ...);
    /// 
    /// Typically you then call the Dependencies method to find all downstream nodes
    /// to implement a similar example: You want to return a list of all songs needed to play a list of desired playlists -- you'd populate the graph as above
    /// and then call graph.Dependencies(playlists, n => !(n is Song))
    /// </summary>
    public class LinkedDirectedGraph<T>
    {
        /// <summary>
        /// Gives each value its node key. Values with equal keys share one node.
        /// </summary>
        readonly Func<T, CIString> _keyOf;
        readonly Dictionary<CIString, LinkedDirectedNode<T>> _nodeLookup = new Dictionary<CIString, LinkedDirectedNode<T>>();

        /// <summary>
        /// Create a graph -- because this object doesn't understand the nature of the data you are populating 
        /// the first parameter is a Func that can provide a unique string key for each T value.
        /// </summary>
        public LinkedDirectedGraph(Func<T,CIString> keyOf)
        {
            _keyOf = keyOf;
        }

        /// <summary>
        /// Obtains or create the LinkedDirectedNode corrosponding to the provided T value
        /// </summary>
        public LinkedDirectedNode<T> DefineNode(T val)
        {
            var key = _keyOf(val);
            LinkedDirectedNode<T> node;
            // Nodes are keyed by _keyOf, so a second value with the same key returns the first
            // node and the new value is dropped.
            if (_nodeLookup.TryGetValue(key, out  node)) return node;

            // A node is created only for the first value seen under its key, and it keeps that
            // value as its cargo.
            node = new LinkedDirectedNode<T>(val);
            _nodeLookup[key] = node;
            return node;
        }

        /// <summary>
        /// Creates an edge between fromVal and toVal.  This call creates any other nodes necessary for the edge to be defined.
        /// Edges can be defined for each pair of nodes only once, and subsequent calls that redefine an edge will have no effect
        /// </summary>
        public void DefineEdge (T fromVal, T toVal)
        {
            // Both ends go through DefineNode, so each may be an existing node or a new one. When
            // a key already exists, that node's stored value is used, not the value passed here.
            var fromNode = DefineNode(fromVal);
            var toNode = DefineNode(toVal); 
            fromNode.PointTo(toNode);
        }

        /// <summary>
        /// This is a live view of the lookup. Adding or removing nodes while enumerating it makes
        /// the enumeration throw.
        /// </summary>
        public IEnumerable<LinkedDirectedNode<T>> Nodes => _nodeLookup.Values;

        /// <summary>
        /// Returns the value associated with the <paramref name="key"/> in the graph if it exists. 
        /// If it does not exist, an exception is thrown. 
        /// </summary>
        /// <exception cref="KeyNotFoundException"></exception>
        public LinkedDirectedNode<T> this[CIString key] => _nodeLookup[key];

        /// <summary>
        /// Tries to get the value from the graph using the provided <paramref name="key"/>
        /// </summary>
        /// <returns>
        /// True if a value was retrieved from the graph node associated with the given <paramref name="key"/>; false otherwise.
        /// </returns>
        public bool TryGetValue(CIString key, out T value)
        {
            LinkedDirectedNode<T> node;
            if (_nodeLookup.TryGetValue(key, out node))
            {
                // Cargo is the value first defined under this key, which may differ from other
                // values that share the key.
                value = node.Cargo;
                return true;
            }
            // On a miss the out value is default(T), so callers must check the return value, not
            // the value.
            value = default(T);
            return false;
        }

        /// <summary>
        /// Indicies whether or not the given <paramref name="key"/> has a value in the given node.
        /// </summary>
        public bool ContainsKey(CIString key)
        {
            return _nodeLookup.ContainsKey(key);
        }

        /// <summary>
        /// Removes the value keyed by the given <paramref name="path"/> from the graph.
        /// </summary>
        public void Remove(CIString path)
        {
            // Only the lookup entry is removed; edges from other nodes that point at this node are
            // kept and still followed by Dependencies.
            _nodeLookup.Remove(path);
        }

        /// <summary>
        /// Returns a list of all nodes downstream of the specified roots, excluding those which match the excludedNodes predicate
        /// Does not call the excludedNodes() predicate for the root nodes
        /// </summary>
        public ICollection<LinkedDirectedNode<T>> Dependencies(IEnumerable<T> roots, Func<T, bool> excludedNodes)
        {
            // One set serves all roots, so a node reached from several roots is walked once and
            // returned once. The roots themselves end up in the result.
            HashSet<LinkedDirectedNode<T>> set = new HashSet<LinkedDirectedNode<T>>();
            foreach (var root in roots)
            {
                // Throws KeyNotFoundException if a root was never defined as a node.
                List<LinkedDirectedNode<T>> cur = new List<LinkedDirectedNode<T>> { this[_keyOf(root)] };
                // Walks one level at a time, with cur holding the nodes found on the previous
                // level. The loop runs at least once, so the root is always added.
                do
                {
                    List<LinkedDirectedNode<T>> newNodes = new List<LinkedDirectedNode<T>>(cur.Count);
                    foreach (var e in cur)
                    {
                        // The visited set stops cycles and shared subtrees from being walked twice
                        // and also prevents duplicate results.
                        if (set.Contains(e)) continue;

                        set.Add(e);
                        // Excluded nodes are not added and their children are not followed, but
                        // roots themselves are never tested.
                        newNodes.AddRange(e.ToNodes.Where(n => !excludedNodes(n.Cargo)));
                    }
                    // Children already in the set are dropped on the next pass by the Contains
                    // check.
                    cur = newNodes;
                } while (cur.Count > 0);
            }
            // The set is returned as is, and its order is not defined.
            return set;
        }

        /// <summary>
        /// Generates a graphiz encoded digraph of the content, for debugging purposes.
        /// </summary>
        public string ToGraphViz(string graphName)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("digraph \"" + graphName + "\" {");
            // Sorting by key makes the output the same on every run for the same graph, so dumps
            // can be compared.
            foreach (var node in _nodeLookup.Values.OrderBy(n => _keyOf(n.Cargo)))
            {
                // Node and edge lines both name a node by its key.
                s.AppendLine("\"" + _keyOf(node.Cargo) + "\";");
                // Edges are sorted the same way within each source node.
                foreach (var other in node.ToNodes.OrderBy(n => _keyOf(n.Cargo)))
                {
                    s.AppendLine("\"" + _keyOf(node.Cargo) + "\" -> \"" + _keyOf(other.Cargo) + "\";");
                }
            }
            s.AppendLine("}");
            return s.ToString();
        }
    }
}
