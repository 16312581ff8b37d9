/*
 * Version and last-update details, each a settable string that stays null until assigned; nothing
 * here formats or checks them.
 */
namespace LandeFen.ViewModels
{
    public class UpdateViewModel
    {
        public string LastUpdate { get; set; }
        public string ProductVersion { get; set; }
        public string SAVAPIVersion { get; set; }
        public string EngineVersion { get; set; }
        public string VDFVersion { get; set; }

        public UpdateViewModel()
        {
        }
    }
}
