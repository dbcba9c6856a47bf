using System;
using System.Collections.Generic;

namespace AllaLix.PIPSpro
{
    /// <summary>
    /// An active linac. ID is the uLinacId key as text, which DownloadPIPSPro takes back as room.
    /// </summary>
    public class Machine
    {
        public string ID { get; set; }
        public string name { get; set; }
        public string department { get; set; }
    }

    /// <summary>
    /// The stereotactic rows of a period: the isocentre coincidence of each row and the couch and
    /// gantry image coordinates of each of its images. Both lists are created here so the reader
    /// can add to them without a null check.
    /// </summary>
    public class StereotacticResult
    {
        public List<CoincidenceResult> coincidence { get; set; }
        public List<CoincidenceResultImageCoords> coincidenceImageCoords { get; set; }
        public StereotacticResult()
        {
            coincidence = new List<CoincidenceResult>();
            coincidenceImageCoords = new List<CoincidenceResultImageCoords>();
        }
    }

    public class CoincidenceResult
    {
        public long resultID { get; set; }
        public string dateTime { get; set; }
        public double dX { get; set; }
        public double dY { get; set; }
        public double dZ { get; set; }
        public CoincidenceResult(DateTime dateTime, double dX, double dY, double dZ)
        {
            // Same format as RadiationLightResult.dateTime: a literal Z, no time-zone conversion.
            this.dateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.dX = dX;
            this.dY = dY;
            this.dZ = dZ;
        }
    }

    /// <summary>
    /// imgIndex is the image's slot (1 to 8) in its stereotactic row.
    /// </summary>
    public class CoincidenceResultImageCoords
    {
        public long resultID { get; set; }
        public int imgIndex { get; set; }
        public string dateTime { get; set; }
        public double dU { get; set; }
        public double dV { get; set; }
        public double couch { get; set; }
        public double gantry { get; set; }
        public CoincidenceResultImageCoords(DateTime dateTime, double dU, double dV, double couch, double gantry)
        {
            this.dateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.dU = dU;
            this.dV = dV;
            this.couch = couch;
            this.gantry = gantry;
        }
    }

    public class RadiationLightResult
    {
        public long resultID { get; set; }
        public string dateTime { get; set; }
        public string imageName { get; set; }
        public bool isAdvancedResult { get; set; }
        public double phantomDimensionX { get; set; }
        public double phantomDimensionY { get; set; }
        public double phantomArea { get; set; }
        public double fieldDimensionX { get; set; }
        public double fieldDimensionY { get; set; }
        public double fieldArea { get; set; }
        public double fieldRotation { get; set; }
        public double jawPositionLeft { get; set; }
        public double jawPositionRight { get; set; }
        public double jawPositionTop { get; set; }
        public double jawPositionBottom { get; set; }
        public double radLightDisplacementX { get; set; }
        public double radLightDisplacementY { get; set; }
        public double radCenterDisplacementX { get; set; }
        public double radCenterDisplacementY { get; set; }
        public double lightFieldCenterDisplacementX { get; set; }
        public double lightFieldCenterDisplacementY { get; set; }
    }

    /// <summary>
    /// gantryMode is the table's ImageType and angleType its AngleType, both as stored.
    /// </summary>
    public class StarshotResult
    {
        public long resultID { get; set; }
        public string dateTime { get; set; }
        public string imageName { get; set; }
        public double minRadius { get; set; }
        public int gantryMode { get; set; }
        public int angleType { get; set; }
        public StarshotResult(DateTime dateTime, string imgName, double minRadius, int gantryMode, int angleType)
        {
            this.dateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
            this.imageName = imgName;
            this.minRadius = minRadius;
            this.gantryMode = gantryMode;
            this.angleType = angleType;
        }
    }
}
