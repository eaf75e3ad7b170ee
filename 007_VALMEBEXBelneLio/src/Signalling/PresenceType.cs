/*
 * Lists the kinds of presence request, subscribe or unsubscribe, numbered from one.
 */
namespace VALMEBEX.BelneLio.Signalling
{
    internal enum PresenceType
    {
        Subscribe = 1,
        Unsubscribe
    }
}
