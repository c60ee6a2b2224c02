/*
 * Operating systems that a monitored computer's configuration can name.
 */
namespace DRAVEVIA.CIU.Common
{
    public enum AppPlatform
    {
        Windows_NT,
        Unix,
    }
}
