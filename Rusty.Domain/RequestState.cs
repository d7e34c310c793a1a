/*
 * Request states; unnumbered members take the values zero to three in declaration order.
 */
namespace Rusty.Domain
{
    public enum RequestState
    {
        Pending,
        Sent,
        Done,
        Error
    }
}
