/*
 * Empty view model; it has no members besides a constructor that does nothing.
 */
namespace LandeFen.ViewModels
{
    public class OverviewViewModel
    {
        public OverviewViewModel()
        {
        }
    }
}
