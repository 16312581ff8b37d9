/*
 * Groups three row types for reports: scan, alert and update entries. Each is a set of string
 * properties that start null and are filled through setters. The outer class has no state of its
 * own. The row types are nested, so code outside names them as
 * ReportViewModel.ScanReportsViewModel and likewise for the others.
 */
using System;

namespace LandeFen.ViewModels
{
    public class ReportViewModel
    {
        public ReportViewModel()
        {

        }


        /// <summary>
        /// Counts such as Files, Detections and Errors are held as strings, not numbers, so any
        /// arithmetic needs parsing first.
        /// </summary>
        public class ScanReportsViewModel
        {

            public string Date { get; set; }
            public string Path { get; set; }
            public string Filename { get; set; }
            public string Type { get; set; }
            public string Files { get; set; }
            public string Detections { get; set; }
            public string Errors { get; set; }

            public ScanReportsViewModel()
            {
            }


        }


        public class AlertReportViewModel
        {

            public string Date { get; set; }
            public string Path { get; set; }
            public string Filename { get; set; }
            public string Detections { get; set; }
            public string Action { get; set; }

            public AlertReportViewModel()
            {
            }

        }

        public class UpdateReportsViewModel
        {

            public string Date { get; set; }
            public string Filename { get; set; }
            public string Size { get; set; }
            public string Path { get; set; }

            public UpdateReportsViewModel()
            {
            }



        }



    }
}
