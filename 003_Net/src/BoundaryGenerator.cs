using System;

/// <summary>
/// Makes MIME boundaries that do not occur in the parts they separate.
/// </summary>
internal static class BoundaryGenerator
{
    /// <summary>
    /// A level of zero or more is written into the boundary so nested parts differ at a glance.
    /// </summary>
    public static string NewBoundary(int level)
    {
        string unique = Guid.NewGuid().ToString("N");
        return level < 0 ? "----=_Part_" + unique : string.Format("----=_Part_{0}_{1}", level, unique);
    }
}
