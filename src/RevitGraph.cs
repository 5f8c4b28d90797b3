using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Finch
{
    /// <summary>
    /// RevitGraph is a graph representation of the elements in Revit.
    /// </summary>
    public class RevitGraph
    {
        public RevitGraph()
        {
            Nodes = new List<RevitNode>();
            Edges = new List<RevitEdge>();
        }

        public List<RevitNode> Nodes { get; set; }

        public List<RevitEdge> Edges { get; set; }

        public int NodeCount { get { return Nodes.Count; } }

        public int EdgeCount { get { return Edges.Count; } }

        /// <summary>
        /// Add a node into the graph. 
        /// </summary>
        /// <param name="node"></param>
        public String AddNode(RevitNode node)
        {
            // Only walls, family instances and rooms are accepted; any other element type throws
            // instead of being added, so callers must filter before adding.
            if ((node.RevitElement is Autodesk.Revit.DB.Wall) ||
                (node.RevitElement is FamilyInstance) ||
                (node.RevitElement is Autodesk.Revit.DB.Architecture.Room))
            {
                 Nodes.Add(node);
            }
            else
            {
                throw new ApplicationException("Unsupported element" + node.RevitElement?.ToString());
            }

            return node.Key;
        }

        /// <summary>
        /// Add an edge into the graph. For now, we don't check if the vertices at either ends exist.
        /// </summary>
        /// <param name="edge"></param>
        public void AddEdge(RevitEdge edge)
        {
            Edges.Add(edge);
        }

        /// <summary>
        /// Find a node in the graph that has the given key.
        /// </summary>
        public RevitNode FindNode(string nodeKey)
        {
            // Returns null when no node has the key. Keys embed a fresh Guid, so a key only
            // matches a node that was already added.
            return Nodes.Find(n => n.Key == nodeKey);
        }


        /// <summary>
        /// Prints some statistics on the graph
        /// </summary>
        /// <returns></returns>
        public string Stats()
        {
            Dictionary<string, int> typeCounts = new Dictionary<string, int>();
            foreach (var node in Nodes)
            {
                // A type's first node stores 0 and later ones increment, so the stored value is
                // one less than the real count.
                if (!typeCounts.ContainsKey(node.Type))
                {
                    typeCounts.Add(node.Type, 0);
                }
                else
                {
                    typeCounts[node.Type]++;
                }
            }

            var sb = new StringBuilder();
            foreach (var k in typeCounts.Keys)
            {
                // The +1 makes up for the zero-based count above, so a type seen three times
                // prints 3.
                sb.Append(k + ":" + (typeCounts[k] + 1) + System.Environment.NewLine);
            }
            return sb.ToString();

        }
    }

    public class RevitNode
    {
        public System.Guid Id;

        public Line LineSegment { get; set; }
        public object RevitElement { get; set; } // Note: we can store system, family, or element type
        public string Name { get; set; }

        /// <summary>
        /// Reads RevitElement's runtime type, so it throws if RevitElement is null; this makes Key
        /// and Stats throw as well.
        /// </summary>
        public string Type {  get { return RevitElement.GetType().ToString(); } }

        /// <summary>
        /// Combines the type name and the Guid, giving a key of the form "TypeName:guid".
        /// </summary>
        public string Key { get { return Type + ":" + Id.ToString(); } }

        public RevitNode()
        {
            // Each new node gets a new Guid, so two nodes for the same element still have
            // different keys.
            Id = System.Guid.NewGuid();
        }
    }

    public class RevitEdge
    {
        public string From { get; set; }
        public string To { get; set; }
        public RevitEdge() { }
    }

}
