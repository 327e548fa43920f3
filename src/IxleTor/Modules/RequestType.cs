/*
 * Numbers the two request kinds, browse and match, starting at one.
 */
namespace IxleTor.Modules
{
    public enum RequestType
    {
        BROWSE = 1,
        MATCH = 2
    }
}
