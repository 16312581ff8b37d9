/*
 * Empty view model with no state; its constructor does nothing.
 */
namespace LandeFen.ViewModels
{
    public class RealtimeViewModel
    {
        public RealtimeViewModel()
        {
        }
    }
}
