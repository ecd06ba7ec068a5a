/*
 * Declares an empty StreamContext class with no members, state or behavior.
 */
namespace Dot.StreamObject
{
    public class StreamContext
    {
    }
}
