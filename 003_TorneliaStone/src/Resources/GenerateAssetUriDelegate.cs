/*
 * Builds an asset URI string from an id and a hash, with or without the host.
 */
namespace Tornelia.Stone.Resources
{
	internal delegate string GenerateAssetUriDelegate(int id, string hash, bool withHost);
}
