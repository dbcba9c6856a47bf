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

        // Implicit VR carries no VR: those (PS3.6) of the attributes of the SOP Common, Patient, General/Patient Study,
        // General/RT Series, Frame of Reference, General Equipment, General Image, Image Plane, Image Pixel and RT Image
        // modules, less those of more than one VR (US or SS, OB or OW); any other is UN.
        static readonly Dictionary<uint, VR> ImplicitVRs = new Dictionary<uint, VR>
        {
            [0x00080005] = VR.CodeString, [0x00080008] = VR.CodeString, [0x00080012] = VR.Date, [0x00080013] = VR.Time,
            [0x00080014] = VR.UniqueIdentifier, [0x00080015] = VR.DateTime, [0x00080016] = VR.UniqueIdentifier,
            [0x00080018] = VR.UniqueIdentifier, [0x0008001A] = VR.UniqueIdentifier, [0x0008001B] = VR.UniqueIdentifier,
            [0x00080020] = VR.Date, [0x00080021] = VR.Date, [0x00080022] = VR.Date, [0x00080023] = VR.Date,
            [0x0008002A] = VR.DateTime, [0x00080030] = VR.Time, [0x00080031] = VR.Time, [0x00080032] = VR.Time,
            [0x00080033] = VR.Time, [0x00080050] = VR.ShortString, [0x00080051] = VR.Sequence,
            [0x00080053] = VR.CodeString, [0x00080060] = VR.CodeString, [0x00080064] = VR.CodeString,
            [0x00080070] = VR.LongString, [0x00080080] = VR.LongString, [0x00080081] = VR.ShortText,
            [0x00080090] = VR.PersonName, [0x00080096] = VR.Sequence, [0x0008009C] = VR.PersonName,
            [0x0008009D] = VR.Sequence, [0x00080110] = VR.Sequence, [0x00080123] = VR.Sequence,
            [0x00080124] = VR.Sequence, [0x00080201] = VR.ShortString, [0x00080300] = VR.Sequence,
            [0x00081010] = VR.ShortString, [0x00081030] = VR.LongString, [0x00081032] = VR.Sequence,
            [0x0008103E] = VR.LongString, [0x0008103F] = VR.Sequence, [0x00081040] = VR.LongString,
            [0x00081041] = VR.Sequence, [0x00081048] = VR.PersonName, [0x00081049] = VR.Sequence,
            [0x00081050] = VR.PersonName, [0x00081052] = VR.Sequence, [0x00081060] = VR.PersonName,
            [0x00081062] = VR.Sequence, [0x00081070] = VR.PersonName, [0x00081072] = VR.Sequence,
            [0x00081080] = VR.LongString, [0x00081084] = VR.Sequence, [0x00081090] = VR.LongString,
            [0x00081110] = VR.Sequence, [0x00081111] = VR.Sequence, [0x00081120] = VR.Sequence,
            [0x00081140] = VR.Sequence, [0x0008114A] = VR.Sequence, [0x00081250] = VR.Sequence,
            [0x00082111] = VR.ShortText, [0x00082112] = VR.Sequence, [0x00083010] = VR.UniqueIdentifier,
            [0x00089215] = VR.Sequence, [0x00100010] = VR.PersonName, [0x00100020] = VR.LongString,
            [0x00100021] = VR.LongString, [0x00100022] = VR.CodeString, [0x00100024] = VR.Sequence,
            [0x00100026] = VR.Sequence, [0x00100027] = VR.Sequence, [0x00100030] = VR.Date, [0x00100032] = VR.Time,
            [0x00100033] = VR.LongString, [0x00100034] = VR.LongString, [0x00100035] = VR.CodeString,
            [0x00100040] = VR.CodeString, [0x00100200] = VR.CodeString, [0x00100212] = VR.UnlimitedCharacters,
            [0x00100213] = VR.LongString, [0x00100216] = VR.Sequence, [0x00100218] = VR.UnlimitedText,
            [0x00100219] = VR.Sequence, [0x00100221] = VR.Sequence, [0x00101000] = VR.LongString,
            [0x00101001] = VR.PersonName, [0x00101002] = VR.Sequence, [0x00101010] = VR.AgeString,
            [0x00101020] = VR.DecimalString, [0x00101021] = VR.Sequence, [0x00101022] = VR.DecimalString,
            [0x00101023] = VR.DecimalString, [0x00101024] = VR.DecimalString, [0x00101030] = VR.DecimalString,
            [0x00101080] = VR.LongString, [0x00101081] = VR.LongString, [0x00101100] = VR.Sequence,
            [0x00102000] = VR.LongString, [0x00102110] = VR.LongString, [0x00102160] = VR.ShortString,
            [0x00102180] = VR.ShortString, [0x001021A0] = VR.CodeString, [0x001021B0] = VR.LongText,
            [0x001021C0] = VR.UnsignedShort, [0x001021D0] = VR.Date, [0x00102201] = VR.LongString,
            [0x00102202] = VR.Sequence, [0x00102203] = VR.CodeString, [0x00102210] = VR.CodeString,
            [0x00102292] = VR.LongString, [0x00102293] = VR.Sequence, [0x00102294] = VR.Sequence,
            [0x00102297] = VR.PersonName, [0x00102298] = VR.CodeString, [0x00102299] = VR.LongString,
            [0x00104000] = VR.LongText, [0x00120062] = VR.CodeString, [0x00120063] = VR.LongString,
            [0x00120064] = VR.Sequence, [0x00180015] = VR.CodeString, [0x00180050] = VR.DecimalString,
            [0x00180088] = VR.DecimalString, [0x00181000] = VR.LongString, [0x00181002] = VR.UniqueIdentifier,
            [0x00181008] = VR.LongString, [0x0018100A] = VR.Sequence, [0x0018100B] = VR.UniqueIdentifier,
            [0x00181020] = VR.LongString, [0x00181030] = VR.LongString, [0x00181050] = VR.DecimalString,
            [0x00181200] = VR.Date, [0x00181201] = VR.Time, [0x00185100] = VR.CodeString, [0x00189004] = VR.CodeString,
            [0x0018A001] = VR.Sequence, [0x0020000D] = VR.UniqueIdentifier, [0x0020000E] = VR.UniqueIdentifier,
            [0x00200010] = VR.ShortString, [0x00200011] = VR.IntegerString, [0x00200012] = VR.IntegerString,
            [0x00200013] = VR.IntegerString, [0x00200020] = VR.CodeString, [0x00200032] = VR.DecimalString,
            [0x00200037] = VR.DecimalString, [0x00200052] = VR.UniqueIdentifier, [0x00200060] = VR.CodeString,
            [0x00201002] = VR.IntegerString, [0x00201040] = VR.LongString, [0x00201041] = VR.DecimalString,
            [0x00204000] = VR.LongText, [0x00209172] = VR.Sequence, [0x00280002] = VR.UnsignedShort,
            [0x00280004] = VR.CodeString, [0x00280006] = VR.UnsignedShort, [0x00280010] = VR.UnsignedShort,
            [0x00280011] = VR.UnsignedShort, [0x00280030] = VR.DecimalString, [0x00280034] = VR.IntegerString,
            [0x00280100] = VR.UnsignedShort, [0x00280101] = VR.UnsignedShort, [0x00280102] = VR.UnsignedShort,
            [0x00280103] = VR.UnsignedShort, [0x00280300] = VR.CodeString, [0x00280301] = VR.CodeString,
            [0x00280302] = VR.CodeString, [0x00280303] = VR.CodeString, [0x00281040] = VR.CodeString,
            [0x00281041] = VR.SignedShort, [0x00281201] = VR.OtherWord, [0x00281202] = VR.OtherWord,
            [0x00281203] = VR.OtherWord, [0x00282000] = VR.OtherByte, [0x00282002] = VR.CodeString,
            [0x00282110] = VR.CodeString, [0x00282112] = VR.DecimalString, [0x00282114] = VR.CodeString,
            [0x00287FE0] = VR.UniversalResourceIdentifier, [0x00321034] = VR.Sequence, [0x00321066] = VR.UnlimitedText,
            [0x00321067] = VR.Sequence, [0x00380010] = VR.LongString, [0x00380014] = VR.Sequence,
            [0x00380060] = VR.LongString, [0x00380062] = VR.LongString, [0x00380064] = VR.Sequence,
            [0x00380500] = VR.LongString, [0x00400244] = VR.Date, [0x00400245] = VR.Time, [0x00400250] = VR.Date,
            [0x00400251] = VR.Time, [0x00400253] = VR.ShortString, [0x00400254] = VR.LongString,
            [0x00400260] = VR.Sequence, [0x00400275] = VR.Sequence, [0x00400280] = VR.ShortText,
            [0x00401012] = VR.Sequence, [0x00409096] = VR.Sequence, [0x0040A390] = VR.Sequence,
            [0x00880200] = VR.Sequence, [0x01000410] = VR.CodeString, [0x01000420] = VR.DateTime,
            [0x01000424] = VR.LongText, [0x01000426] = VR.LongString, [0x04000500] = VR.Sequence,
            [0x04000561] = VR.Sequence, [0x04000600] = VR.CodeString, [0x20500020] = VR.CodeString,
            [0x22000005] = VR.LongText, [0x30020002] = VR.ShortString, [0x30020003] = VR.LongString,
            [0x30020004] = VR.ShortText, [0x3002000A] = VR.CodeString, [0x3002000C] = VR.CodeString,
            [0x3002000D] = VR.DecimalString, [0x3002000E] = VR.DecimalString, [0x30020010] = VR.DecimalString,
            [0x30020011] = VR.DecimalString, [0x30020012] = VR.DecimalString, [0x30020020] = VR.ShortString,
            [0x30020022] = VR.DecimalString, [0x30020024] = VR.DecimalString, [0x30020026] = VR.DecimalString,
            [0x30020028] = VR.DecimalString, [0x30020029] = VR.IntegerString, [0x30020030] = VR.Sequence,
            [0x30020040] = VR.Sequence, [0x300A00B3] = VR.CodeString, [0x300A011E] = VR.DecimalString,
            [0x300A0120] = VR.DecimalString, [0x300A0122] = VR.DecimalString, [0x300A0124] = VR.DecimalString,
            [0x300A0125] = VR.DecimalString, [0x300A0128] = VR.DecimalString, [0x300A0129] = VR.DecimalString,
            [0x300A012A] = VR.DecimalString, [0x300A012C] = VR.DecimalString, [0x300A0140] = VR.FloatingPointSingle,
            [0x300A0144] = VR.FloatingPointSingle, [0x300A014A] = VR.FloatingPointSingle, [0x300C0002] = VR.Sequence,
            [0x300C0006] = VR.IntegerString, [0x300C0008] = VR.DecimalString, [0x300C0009] = VR.DecimalString,
            [0x300C0022] = VR.IntegerString, [0x4FFE0001] = VR.Sequence, [0x7FE00001] = VR.OtherVeryLong,
            [0x7FE00002] = VR.OtherVeryLong, [0xFFFAFFFA] = VR.Sequence,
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
                // Implicit VR tags outside this short table come back as UN raw bytes here, while
                // EvilDICOM looks the VR up in its full data dictionary.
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
