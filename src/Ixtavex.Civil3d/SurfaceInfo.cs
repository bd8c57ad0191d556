namespace Ixtavex.Civil3d;

/// <summary>What a surface is, as the script sees it.</summary>
public record SurfaceInfo(string Name, string Type, string Layer, int? Points);
