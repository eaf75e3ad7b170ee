/*
 * Names a failure's origin as none, network or message, numbered from one.
 */
namespace VALMEBEX.BelneLio
{
    internal enum FailureSource
    {
        None = 1,
        Network,
        Message
    }
}
