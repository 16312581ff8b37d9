/*
 * Empty view model that carries no data and whose constructor does nothing.
 */
namespace LandeFen.ViewModels
{
    public class LicenseViewModel
    {
        public LicenseViewModel()
        {
        }
    }
}
