/*
 * Holds a single scan as a viewer object tied to a Viewer, with its scan description and a scanned
 * point-cloud count.
 */
using System.Runtime;
using System.Windows;
using DentalBaseDotNet;
using DentalScanner;

namespace DentalScannerBRILETOR
{
    public class DentalScannerBRILETORSingleScan : DentalBaseDotNet.ViewerObject
    {
        #region Constructor and Member Variables
        public DentalScanDescription scanDesc;
        public int m_numOfScannedPointClouds;

        /// <summary>
        /// Only forwards the viewer to the base; both fields keep their defaults until set.
        /// </summary>
        public DentalScannerBRILETORSingleScan(DentalBaseDotNet.Viewer viewer)
            : base(viewer)
        { }
        #endregion
    }
}
