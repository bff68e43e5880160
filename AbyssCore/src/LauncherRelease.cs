/*
 * Record of a launcher release file with its size and SHA-256 hash.
 */
namespace Abyss.Core;

public sealed record LauncherRelease(int Schema, string Version, string File, long Size, string Sha256);
