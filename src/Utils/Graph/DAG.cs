namespace Utils.Graph;

/// <summary>
/// A directed edge between two node indexes.
/// </summary>
public class Edge
{
    public Edge(int from, int to)
    {
        From = from;
        To = to;
    }

    public int From { get; }
    public int To { get; }
}

/// <summary>
/// A directed graph over a list of nodes; edges refer to nodes by their index in Nodes.
/// </summary>
public class DAG<TNode, TEdge> where TEdge : Edge
{
    private readonly List<TEdge> edges;

    public DAG(List<TNode> nodes, List<TEdge> edges)
    {
        Nodes = nodes;
        this.edges = edges;
    }

    public List<TNode> Nodes { get; }

    /// <summary>
    /// The indexes of the nodes that the node's edges lead to, each once.
    /// </summary>
    public IEnumerable<int> GetOutgoingNodeIndices(int nodeIndex) =>
        edges.Where(edge => edge.From == nodeIndex).Select(edge => edge.To).Distinct();
}
