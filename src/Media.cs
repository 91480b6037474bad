/*
 * Immutable record of an input's kind, whether it has sound, its duration and its width.
 */
namespace Recast;

internal sealed record Media(string Kind, bool Audio, double Seconds, int Width);
