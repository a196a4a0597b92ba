namespace Chonk.Diff;

/// <summary>
/// The outcome of comparing the other file (external) with the open model (current).
/// </summary>
public class Diff
{
    /// <summary>
    /// How many ids on each side gave no geometry and so were not compared.
    /// </summary>
    public int UnCheckedInExternal { get; set; }
    public int UnCheckedInCurrent { get; set; }

    public List<Guid> UnChanged { get; } = new();
    public List<Guid> Removed { get; } = new();
    public List<Guid> Added { get; } = new();

    public List<DiffTransform> Changed { get; } = new();
    public List<DiffTransform> IsometricallyTransformed { get; } = new();
    public List<DiffTransform> UniformlyScaledTransformed { get; } = new();
    public List<DiffTransform> InferredIsometricallyTransformed { get; } = new();
    public List<DiffTransform> InferredUniformlyScaledTransformed { get; } = new();

    public bool ContainsChange() =>
        Removed.Count + Added.Count + Changed.Count > 0 || ContainsTransform();

    public bool ContainsTransform() =>
        IsometricallyTransformed.Count + UniformlyScaledTransformed.Count + InferredIsometricallyTransformed.Count
        + InferredUniformlyScaledTransformed.Count > 0;
}
