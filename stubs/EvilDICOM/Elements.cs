// Part of the stand-in for the EvilDICOM library (not served): see DICOMObject.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using EvilDICOM.Core.Entities;
using EvilDICOM.Core.Enums;
using EvilDICOM.Core.Interfaces;

namespace EvilDICOM.Core.Interfaces
{
    public interface IDICOMElement
    {
        Tag Tag { get; }
        VR VR { get; }
        // First value, or null when the element has no value.
        object DData { get; }
        // All values: strings for text VRs, numbers for numeric VRs, DateTime for DA/DT/TM, bytes for OB/UN.
        IList DData_ { get; }
    }
}

namespace EvilDICOM.Core.Entities
{
    public class Tag
    {
        internal Tag(ushort group, ushort element)
        {
            Group = group.ToString("X4");
            Element = element.ToString("X4");
        }

        public string Group { get; }
        public string Element { get; }
    }
}

namespace EvilDICOM.Core.Enums
{
    // Value representations of PS3.5 table 6.2-1, in the order of their two-letter codes (see DicomFileReader).
    public enum VR
    {
        ApplicationEntity, AgeString, AttributeTag, CodeString, Date, DecimalString, DateTime, FloatingPointSingle,
        FloatingPointDouble, IntegerString, LongString, LongText, OtherByte, OtherDouble, OtherFloat, OtherLong,
        OtherVeryLong, OtherWord, PersonName, ShortString, SignedLong, Sequence, SignedShort, ShortText,
        SignedVeryLong, Time, UnlimitedCharacters, UniqueIdentifier, UnsignedLong, Unknown, UniversalResourceIdentifier,
        UnsignedShort, UnlimitedText, UnsignedVeryLong
    }
}

namespace EvilDICOM.Core.Element
{
    public class DICOMElement : IDICOMElement
    {
        internal DICOMElement(Tag tag, VR vr, IList values)
        {
            Tag = tag;
            VR = vr;
            DData_ = values;
        }

        public Tag Tag { get; }
        public VR VR { get; }
        public object DData => DData_.Count > 0 ? DData_[0] : null;
        public IList DData_ { get; }
    }
}

namespace EvilDICOM.Core.Elements
{
    // An SQ element: its items are data sets of their own; it has no value of its own (DData null).
    public class Sequence : Element.DICOMElement
    {
        internal Sequence(Tag tag) : base(tag, VR.Sequence, Array.Empty<object>()) { }

        internal List<DICOMObject> Items { get; } = new List<DICOMObject>();
    }
}
