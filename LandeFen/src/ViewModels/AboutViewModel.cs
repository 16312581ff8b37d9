/*
 * Empty view model with no state and a constructor that does nothing.
 */
using System.Data.SqlTypes;

namespace LandeFen.ViewModels
{
    public class AboutViewModel
    {
        public AboutViewModel()
        {
        }
    }
}
