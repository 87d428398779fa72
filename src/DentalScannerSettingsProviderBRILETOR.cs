/*
 * Provides scanner-specific settings as public fields with fixed defaults, extending the shared
 * settings provider base.
 */
using DentalScanner;

namespace DentalScannerBRILETOR
{
    public class DentalScannerSettingsProviderBRILETOR : DentalScannerSettingsProviderBase
    {
        #region Public Member Variables
        public double DentalScanner_BRILETOR_MaxExposureRange = 200;
        public int DentalScanner_BRILETOR_LiveImageMaxResolution = 800;
        public int DentalScanner_BRILETOR_LiveImageMaxWidth = 300;
        /// <summary>
        /// The two warning lead times are in hours: 24 for filter pads and 12 for the lamp.
        /// </summary>
        public int DentalScanner_BRILETOR_InAdvanceHoursForFilterPadsReplacementWarning = 24;
        public int DentalScanner_BRILETOR_InAdvanceHoursForLampReplacementWarning = 12;
        public bool DentalScanner_BRILETOR_UsePreregisteredFilename = false;
        /// <summary>
        /// This flag defaults to true, while the preregistered-filename flag defaults to false.
        /// </summary>
        public bool DentalScanner_BRILETOR_OmitCuttingOnRawData = true; 
        #endregion
    }
}
