/*
 * Lists the three kinds a nearby material can be classed as.
 */
namespace Ryverheim;

internal enum NearbyMaterialKind
{
	Compatible,
	Water,
	Particles,
}
