using System;
using System.IO;
using System.Linq;
using System.Text;
using EvilDICOM.Core;
using EvilDICOM.Core.Enums;
using Xunit;

namespace EquipmentHub.Tests
{
    public class DicomReadTests
    {
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        static byte[] Str(string s) => Encoding.ASCII.GetBytes(s.Length % 2 == 1 ? s + "\0" : s);
        // Tag + 4-byte length (implicit VR element, item and delimiter headers), then the value.
        static byte[] Im(ushort g, ushort e, uint length, byte[] value = null) =>
            Cat(BitConverter.GetBytes(g), BitConverter.GetBytes(e), BitConverter.GetBytes(length), value ?? new byte[0]);
        static byte[] Ex(ushort g, ushort e, string vr, byte[] value) =>
            Cat(BitConverter.GetBytes(g), BitConverter.GetBytes(e), Encoding.ASCII.GetBytes(vr),
                vr == "SQ" ? Cat(new byte[2], BitConverter.GetBytes((uint)value.Length)) : BitConverter.GetBytes((ushort)value.Length), value);

        static string Part10(string dir, string name, string transferSyntax, params byte[][] dataSet)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Cat(new byte[128], Encoding.ASCII.GetBytes("DICM"), Ex(0x0002, 0x0010, "UI", Str(transferSyntax)), Cat(dataSet)));
            return path;
        }

        [Fact]
        public void ReadsExplicitAndImplicitVRFilesWithSequencesAndRejectsOthers()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dicomread-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var explicitFile = Part10(dir, "explicit.dcm", "1.2.840.10008.1.2.1",
                    Ex(0x0008, 0x0018, "UI", Str("1.2.3.4")),
                    Ex(0x0008, 0x0020, "DA", Str("20240115")),
                    Ex(0x0008, 0x0060, "CS", Str("RTIMAGE ")),
                    Ex(0x0008, 0x1115, "SQ", Im(0xFFFE, 0xE000, 14, Ex(0x0008, 0x1155, "UI", Str("5.6.7")))),
                    Ex(0x0020, 0x000E, "UI", Str("1.2.5")),
                    Ex(0x0028, 0x0010, "US", BitConverter.GetBytes((ushort)512)),
                    Ex(0x0028, 0x0030, "DS", Str("0.5\\0.25")));
                var dcm = DICOMObject.Read(explicitFile);
                Assert.Equal(new[] { "00020010", "00080018", "00080020", "00080060", "00081115", "0020000E", "00280010", "00280030" },
                    dcm.Elements.Select(el => el.Tag.Group + el.Tag.Element));
                Assert.Equal("RTIMAGE", dcm.FindFirst("00080060").DData);
                Assert.Equal(VR.Date, dcm.FindFirst("00080020").VR);
                Assert.Equal(new DateTime(2024, 1, 15), dcm.FindFirst("00080020").DData);
                Assert.Null(dcm.FindFirst("0020000e"));
                Assert.Equal("1.2.5", dcm.FindFirst("0020000E").DData);
                Assert.Equal("5.6.7", dcm.FindFirst("00081155").DData);
                Assert.Null(dcm.FindFirst("00081115").DData);
                Assert.Equal((ushort)512, dcm.FindFirst("00280010").DData);
                Assert.Equal(new[] { 0.5, 0.25 }, dcm.FindFirst("00280030").DData_.Cast<double>());

                var implicitFile = Part10(dir, "implicit", "1.2.840.10008.1.2",
                    Im(0x0008, 0x0030, 10, Str("101530.25 ")),
                    Im(0x0008, 0x1115, 0xFFFFFFFF, Cat(Im(0xFFFE, 0xE000, 0xFFFFFFFF, Cat(Im(0x0020, 0x000E, 4, Str("1.9")), Im(0xFFFE, 0xE00D, 0))), Im(0xFFFE, 0xE0DD, 0))),
                    Im(0x0010, 0x0010, 8, Str("DOE^JOHN")),
                    Im(0x0020, 0x0011, 2, Str("3 ")));
                dcm = DICOMObject.Read(implicitFile);
                var time = (DateTime)dcm.FindFirst("00080030").DData;
                Assert.Equal(VR.Time, dcm.FindFirst("00080030").VR);
                Assert.Equal(new[] { 10, 15, 30, 250 }, new[] { time.Hour, time.Minute, time.Second, time.Millisecond });
                Assert.Equal("1.9", dcm.FindFirst("0020000E").DData);
                Assert.Equal(VR.Unknown, dcm.FindFirst("00100010").VR);
                Assert.Equal(Encoding.ASCII.GetBytes("DOE^JOHN"), dcm.FindFirst("00100010").DData_.Cast<byte>());
                Assert.Equal(3, dcm.FindFirst("00200011").DData);
                Assert.Null(dcm.FindFirst("00100020"));

                var textFile = Path.Combine(dir, "notes");
                File.WriteAllText(textFile, "not a DICOM file");
                Assert.Throws<InvalidDataException>(() => DICOMObject.Read(textFile));
                File.WriteAllBytes(textFile, File.ReadAllBytes(explicitFile).Take(170).ToArray());
                Assert.Throws<EndOfStreamException>(() => DICOMObject.Read(textFile));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
