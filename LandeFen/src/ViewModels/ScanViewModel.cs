/*
 * Empty view model; no fields, and its constructor does nothing.
 */
namespace LandeFen.ViewModels
{
    public class ScanViewModel
    {
        public ScanViewModel()
        {
        }
    }
}
