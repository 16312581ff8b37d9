using Microsoft.Win32;

namespace LandeFenUAC
{
    class UacEntryPoint
    {
        /// <summary>
        /// Empty body, so the process exits at once with code 0.
        /// </summary>
        private static void Main()
        {
        }
    }
}
