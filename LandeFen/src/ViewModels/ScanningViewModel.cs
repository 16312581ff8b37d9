/*
 * One row of scan output: file name and path, detection, malware info and the action taken. All
 * are settable strings.
 */
namespace LandeFen.ViewModels
{
    public class ScanningViewModel
    {
        public string FileName { get; set; }
        public string Detection { get; set; }
        public string MalwareInfo { get; set; }
        public string ActionOnDetection { get; set; }
        public string FilePath { get; set; }

        public ScanningViewModel()
        {
        }
    }
}
