/*
 * Holds eight public boolean configuration flags. The eight-argument constructor copies each
 * argument by position into one field. The parameterless constructor leaves every flag at its
 * default of false.
 */
namespace LandeFen.ViewModels
{
    public class ConfigurationViewModel
    {
        public bool EnableFalsePositiveControl;
        public bool EnableRealTimeCloudControl;
        public bool DetectPossiblyFraudulentSoftware;
        public bool DetectPotentiallyUnwantedPrograms;
        public bool AlertsWarningsErrors;
        public bool Information;
        public bool Extended;
        public bool EnableAnonymousStatistics;


        /// <summary>
        /// Arguments map by position only, so swapping two arguments silently swaps the flags they
        /// set.
        /// </summary>
        public ConfigurationViewModel(bool EFPC,
        bool ERCC,
        bool DPFS,
        bool DPUP,
        bool AWE,
        bool Information,
        bool Extended,
        bool EAS)
        {
            EnableFalsePositiveControl = EFPC;
            EnableRealTimeCloudControl = ERCC;
            DetectPossiblyFraudulentSoftware = DPFS;
            DetectPotentiallyUnwantedPrograms = DPUP;
            AlertsWarningsErrors = AWE;
            // The parameter has the same name as the field, so this. is required; without it the
            // parameter would be assigned to itself and the field would stay false.
            this.Information = Information;
            this.Extended = Extended;
            EnableAnonymousStatistics = EAS;


        }

        public ConfigurationViewModel()
        {

        }
    }
}
