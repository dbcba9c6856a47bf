// Part of the stand-in for the EvilDICOM library (not served): see DICOMObject.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EvilDICOM.Core.Element;
using EvilDICOM.Core.Elements;
using EvilDICOM.Core.Entities;
using EvilDICOM.Core.Enums;
using EvilDICOM.Core.Interfaces;

namespace EvilDICOM.Core.Helpers
{
    // PS3.10 file: 128-byte preamble, "DICM", file meta group 0002 in explicit VR little endian, then the
    // data set in the transfer syntax named by (0002,0010). PS3.5 section 7: data elements, sequences, items.
    internal class DicomFileReader
    {
        const uint Undefined = 0xFFFFFFFF;
        const string Codes = "AE AS AT CS DA DS DT FL FD IS LO LT OB OD OF OL OV OW PN SH SL SQ SS ST SV TM UC UI UL UN UR US UT UV";
        const string LongLengthCodes = "OB OD OF OL OV OW SQ SV UC UN UR UT UV"; // 2 reserved bytes + 4-byte length (PS3.5 7.1.2)

        // Implicit VR carries no VR: those of the tags EquipmentHub reads; any other is UN.
        static readonly Dictionary<uint, VR> ImplicitVRs = new Dictionary<uint, VR>
        {
            [0x00080005] = VR.CodeString, [0x00080016] = VR.UniqueIdentifier, [0x00080018] = VR.UniqueIdentifier,
            [0x00080020] = VR.Date, [0x00080021] = VR.Date, [0x00080022] = VR.Date, [0x00080023] = VR.Date,
            [0x0008002A] = VR.DateTime, [0x00080030] = VR.Time, [0x00080031] = VR.Time, [0x00080032] = VR.Time,
            [0x00080033] = VR.Time, [0x00080060] = VR.CodeString, [0x0020000D] = VR.UniqueIdentifier,
            [0x0020000E] = VR.UniqueIdentifier, [0x00200011] = VR.IntegerString,
        };

        readonly BinaryReader r; // little endian
        bool explicitVR = true;
        Encoding text = Encoding.GetEncoding(28591); // ISO-IR 100; the default repertoire is a subset

        DicomFileReader(BinaryReader reader) { r = reader; }

        public static DICOMObject Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var s = reader.BaseStream;
                s.Position = 128;
                if (s.Length < 132 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                    throw new InvalidDataException("no DICM prefix after the 128-byte preamble: not a DICOM Part 10 file");
                var dcm = new DICOMObject();
                var me = new DicomFileReader(reader);
                while (s.Position < s.Length && me.PeekGroup() == 0x0002)
                    dcm.Elements.Add(me.ReadElement(reader.ReadUInt16(), reader.ReadUInt16()));
                var ts = (dcm.FindFirst("00020010")?.DData as string) ?? throw new InvalidDataException("no transfer syntax (0002,0010)");
                if (ts == "1.2.840.10008.1.2.2" || ts == "1.2.840.10008.1.2.1.99")
                    throw new NotSupportedException("transfer syntax " + ts + " (big endian or deflated) is not read");
                me.explicitVR = ts != "1.2.840.10008.1.2"; // all others are explicit VR little endian
                me.ReadDataSet(dcm.Elements, s.Length);
                return dcm;
            }
        }

        ushort PeekGroup()
        {
            var g = r.ReadUInt16();
            r.BaseStream.Position -= 2;
            return g;
        }

        // Elements up to end, or up to an item delimitation item (undefined-length item).
        void ReadDataSet(List<IDICOMElement> into, long end)
        {
            while (r.BaseStream.Position < end)
            {
                ushort group = r.ReadUInt16(), element = r.ReadUInt16();
                if (group == 0xFFFE && element == 0xE00D) { r.ReadUInt32(); return; }
                into.Add(ReadElement(group, element));
            }
        }

        IDICOMElement ReadElement(ushort group, ushort element)
        {
            var tag = new Tag(group, element);
            VR vr;
            uint length;
            if (explicitVR || group == 0x0002)
            {
                var code = Encoding.ASCII.GetString(r.ReadBytes(2));
                var at = Codes.IndexOf(code, StringComparison.Ordinal);
                if (code.Length != 2 || at < 0 || at % 3 != 0) throw new InvalidDataException("unknown VR '" + code + "' in (" + tag.Group + "," + tag.Element + ")");
                vr = (VR)(at / 3);
                if (LongLengthCodes.Contains(code)) { r.ReadUInt16(); length = r.ReadUInt32(); }
                else length = r.ReadUInt16();
            }
            else
            {
                length = r.ReadUInt32();
                vr = element == 0 ? VR.UnsignedLong : ImplicitVRs.TryGetValue((uint)(group << 16 | element), out var known) ? known : VR.Unknown;
            }
            if (vr == VR.Sequence || (length == Undefined && vr == VR.Unknown)) return ReadSequence(tag, length, vr == VR.Unknown);
            var bytes = length == Undefined ? ReadFragments() : ReadValue(length);
            var values = Decode(vr, bytes);
            if (group == 0x0008 && element == 0x0005) text = values.Contains("ISO_IR 192") ? Encoding.UTF8 : text;
            return new DICOMElement(tag, vr, values);
        }

        // Defined or undefined length; an undefined-length UN is a sequence in implicit VR (PS3.5 6.2.2).
        Sequence ReadSequence(Tag tag, uint length, bool implicitInside)
        {
            var seq = new Sequence(tag);
            var outer = explicitVR;
            explicitVR &= !implicitInside;
            var end = length == Undefined ? long.MaxValue : r.BaseStream.Position + length;
            while (r.BaseStream.Position < end)
            {
                ushort group = r.ReadUInt16(), element = r.ReadUInt16();
                var itemLength = r.ReadUInt32();
                if (group == 0xFFFE && element == 0xE0DD) break; // sequence delimitation item
                if (group != 0xFFFE || element != 0xE000) throw new InvalidDataException("no item in sequence (" + tag.Group + "," + tag.Element + ")");
                var item = new DICOMObject();
                ReadDataSet(item.Elements, itemLength == Undefined ? long.MaxValue : r.BaseStream.Position + itemLength);
                seq.Items.Add(item);
            }
            explicitVR = outer;
            return seq;
        }

        // Encapsulated pixel data (PS3.5 A.4): items of fragments up to a sequence delimitation item.
        byte[] ReadFragments()
        {
            var all = new MemoryStream();
            while (true)
            {
                ushort group = r.ReadUInt16(), element = r.ReadUInt16();
                var length = r.ReadUInt32();
                if (group == 0xFFFE && element == 0xE0DD) return all.ToArray();
                var fragment = ReadValue(length);
                all.Write(fragment, 0, fragment.Length);
            }
        }

        byte[] ReadValue(uint length)
        {
            var bytes = r.ReadBytes((int)length);
            if (bytes.Length != length) throw new EndOfStreamException("the file ends inside a value of " + length + " bytes");
            return bytes;
        }

        IList Decode(VR vr, byte[] b)
        {
            switch (vr)
            {
                case VR.OtherByte: case VR.Unknown: return b;
                case VR.FloatingPointSingle: case VR.OtherFloat: return Numbers<float>(b, 4);
                case VR.FloatingPointDouble: case VR.OtherDouble: return Numbers<double>(b, 8);
                case VR.SignedShort: return Numbers<short>(b, 2);
                case VR.UnsignedShort: case VR.OtherWord: return Numbers<ushort>(b, 2);
                case VR.SignedLong: return Numbers<int>(b, 4);
                case VR.UnsignedLong: case VR.OtherLong: return Numbers<uint>(b, 4);
                case VR.SignedVeryLong: return Numbers<long>(b, 8);
                case VR.UnsignedVeryLong: case VR.OtherVeryLong: return Numbers<ulong>(b, 8);
                case VR.AttributeTag:
                    var words = Numbers<ushort>(b, 2);
                    return Enumerable.Range(0, words.Length / 2).Select(i => words[2 * i].ToString("X4") + words[2 * i + 1].ToString("X4")).ToArray();
            }
            var s = text.GetString(b);
            // LT, ST, UT, UR hold one value that may contain a backslash; leading spaces count there.
            if (vr == VR.LongText || vr == VR.ShortText || vr == VR.UnlimitedText || vr == VR.UniversalResourceIdentifier)
                return s.TrimEnd(' ', '\0').Length == 0 ? new object[0] : new object[] { s.TrimEnd(' ', '\0') };
            if (s.Trim(' ', '\0').Length == 0) return new object[0];
            return s.Split('\\').Select(v => Value(vr, v.Trim(' ', '\0'))).ToArray();
        }

        static T[] Numbers<T>(byte[] b, int size) where T : struct
        {
            var values = new T[b.Length / size];
            Buffer.BlockCopy(b, 0, values, 0, values.Length * size);
            return values;
        }

        // DS as double, IS as int, DA/DT/TM as DateTime (DT's UTC offset left out); as read when it does not parse.
        static object Value(VR vr, string v)
        {
            var c = CultureInfo.InvariantCulture;
            if (vr == VR.DecimalString && double.TryParse(v, NumberStyles.Float, c, out var d)) return d;
            if (vr == VR.IntegerString && int.TryParse(v, NumberStyles.Integer, c, out var i)) return i;
            string[] formats = null;
            if (vr == VR.Date) { formats = new[] { "yyyyMMdd" }; v = v.Replace(".", ""); }
            if (vr == VR.Time) { formats = new[] { "HHmmss.FFFFFF", "HHmmss", "HHmm", "HH" }; v = v.Replace(":", ""); }
            if (vr == VR.DateTime)
            {
                formats = new[] { "yyyyMMddHHmmss.FFFFFF", "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" };
                v = v.Split('+', '-')[0];
            }
            if (formats != null && DateTime.TryParseExact(v, formats, c, DateTimeStyles.NoCurrentDateDefault, out var t)) return t;
            return v;
        }
    }
}
