/*
 * Immutable records describing output presets and their catalogue.
 */
namespace Recast;

internal sealed record Preset(string Name, string Kind, string Extension, string Muxer, string Encoder, string Audio, string[] Options, bool Bitrate)
{
	/// <summary>
	/// Converting a preset to text yields only its Name.
	/// </summary>
	public override string ToString() => Name;
}

internal sealed record Catalogue(Preset[] Formats, string Demuxers);
