namespace SynoFen.Core;

/// <summary>A lease for a product and the file that holds it.</summary>
public sealed record Lease( string ProductId, string File );
