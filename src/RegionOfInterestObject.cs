/*
 * Groups a region of interest made of a viewer object, an oriented box and a list of polygon
 * selection groups, and releases them through IDisposable. The constructor starts with an empty
 * box and an empty list. Dispose disposes the viewer object and sets the list and object fields to
 * null.
 */
using System;
using System.Collections.Generic;
using DentalScanner;

namespace DentalScannerBRILETOR
{
    internal class RegionOfInterestObject : IDisposable
    {
        #region Member Variables
        public DentalBaseDotNet.ViewerObject vobj;
        public DentalBaseDotNet.OBox3 oboxROI;
        public List<PolygonSelectionGroup> m_polygonSelectionsROI;
        #endregion

        #region Constructor and Destructor
        public RegionOfInterestObject()
        {
            m_polygonSelectionsROI = new List<PolygonSelectionGroup>();
            // Starts from EmptyBox, so the box holds a defined empty value from construction
            // onward.
            oboxROI = DentalBaseDotNet.OBox3.EmptyBox;
        }

        #region Implementations of IDisposable
        private void Cleanup()
        {
            ReleaseResources();
        }

        private void ReleaseResources()
        {
            if (m_polygonSelectionsROI != null)
            {
                IDisposable item = m_polygonSelectionsROI as IDisposable;
                if (item != null)
                {
                    item.Dispose();
                }
            }
            // Nulling the fields makes a repeated call skip both disposal branches, because their
            // null checks then fail.
            m_polygonSelectionsROI = null;
            if (vobj != null)
            {
                vobj.Dispose();
            }
            vobj = null;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object once it has been disposed
            // explicitly.
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
