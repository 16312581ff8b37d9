/*
 * Empty view model; its parameterless constructor sets nothing and it holds no data.
 */
namespace LandeFen.ViewModels
{
    public class AccountViewModel
    {
        public AccountViewModel()
        {
        }
    }
}
