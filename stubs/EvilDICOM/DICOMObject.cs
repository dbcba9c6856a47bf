// Stands in for the EvilDICOM library (not served on NuGet here): only the members EquipmentHub's
// FileUploadHandler calls, reading DICOM Part 10 files per PS3.10 / PS3.5 (see DicomFileReader.cs).
using System.Collections.Generic;
using EvilDICOM.Core.Elements;
using EvilDICOM.Core.Helpers;
using EvilDICOM.Core.Interfaces;

namespace EvilDICOM.Core
{
    public class DICOMObject
    {
        // Top-level data elements in file order (the group 0002 file meta elements included).
        public List<IDICOMElement> Elements { get; } = new List<IDICOMElement>();

        // Reads a Part 10 file; throws InvalidDataException on a file that is not DICOM and
        // EndOfStreamException on one that ends inside an element.
        public static DICOMObject Read(string path)
        {
            return DicomFileReader.Read(path);
        }

        // tag: 8 hex digits, group then element, compared as written with the upper-case tag id.
        // This level first, then the items of its sequences in order; null when absent.
        public IDICOMElement FindFirst(string tag)
        {
            foreach (var el in Elements)
                if (el.Tag.Group + el.Tag.Element == tag) return el;
            foreach (var el in Elements)
                if (el is Sequence seq)
                    foreach (var item in seq.Items)
                    {
                        var found = item.FindFirst(tag);
                        if (found != null) return found;
                    }
            return null;
        }
    }
}
