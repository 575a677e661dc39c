/*
 * Scan result types: a hit pairs a path with its signature.
 */
namespace MelbeBex.Service;

public sealed record ScanHit(string Path, string Signature);
public sealed record ScanResult(List<ScanHit> Hits, int Scanned);
