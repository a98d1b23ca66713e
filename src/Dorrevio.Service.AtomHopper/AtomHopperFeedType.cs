/*
 * Lists four feed kinds: Identity, Servers, Nova and Cms.
 */
namespace Dorrevio.Service.AtomHopper
{
    public enum AtomHopperFeedType
    {
        Identity,
        Servers,
        Nova,
        Cms
    }
}
