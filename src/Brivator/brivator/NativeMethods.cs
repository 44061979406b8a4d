/*
 * Defines one custom window message number in the application-defined range.
 */
namespace Brivator
{
    static class NativeMethods
    {
        public const int WM_SHOWME = 0x8001;    // WM_APP + 1
    }
}
