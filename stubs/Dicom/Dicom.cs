// Working replacement for the fo-dicom library, which no registry here serves: only the types and
// members DicomUtils calls. DicomFile.Save writes a real DICOM Part 10 file: 128-byte preamble,
// the DICM prefix, the file meta group 0002, then the data set in explicit VR little endian with
// each tag's own VR, and the pixel data encapsulated (offset-table item, fragments, delimiter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Dicom.IO;
using Dicom.IO.Buffer;

namespace Dicom
{
    public sealed class DicomTag : IComparable<DicomTag>
    {
        public ushort Group { get; }
        public ushort Element { get; }
        public string VR { get; }

        /// <summary>
        /// Each tag here carries one fixed VR, which is given to the constructor and written out by
        /// DicomWriter; fo-dicom's DicomTag holds only group and element and takes the VR from its
        /// dictionary or from the element.
        /// </summary>
        public DicomTag(ushort group, ushort element, string vr)
        {
            Group = group;
            Element = element;
            VR = vr;
        }

        public int CompareTo(DicomTag other) => ((uint)Group << 16 | Element).CompareTo((uint)other.Group << 16 | other.Element);

        internal static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000, "UL");
        internal static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001, "OB");
        internal static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI");
        internal static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI");
        internal static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");
        internal static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012, "UI");
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005, "CS");
        public static readonly DicomTag ImageType = new DicomTag(0x0008, 0x0008, "CS");
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020, "DA");
        public static readonly DicomTag ContentDate = new DicomTag(0x0008, 0x0023, "DA");
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030, "TM");
        public static readonly DicomTag ContentTime = new DicomTag(0x0008, 0x0033, "TM");
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050, "SH");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag Manufacturer = new DicomTag(0x0008, 0x0070, "LO");
        public static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090, "PN");
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030, "DA");
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040, "CS");
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E, "UI");
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010, "SH");
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011, "IS");
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013, "IS");
        public static readonly DicomTag PatientOrientation = new DicomTag(0x0020, 0x0020, "CS");
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004, "CS");
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006, "US");
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011, "US");
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101, "US");
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102, "US");
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103, "US");
        public static readonly DicomTag LossyImageCompression = new DicomTag(0x0028, 0x2110, "CS");
        public static readonly DicomTag AcquisitionContextSequence = new DicomTag(0x0040, 0x0555, "SQ");
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010, "OB");
    }

    public sealed class DicomUID
    {
        public string UID { get; }

        public DicomUID(string uid) { UID = uid; }

        public static readonly DicomUID VLPhotographicImageStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.77.1.4");
    }

    public static class DicomUIDGenerator
    {
        /// <summary>
        /// A new UID of the form 2.25.&lt;a random UUID as an unsigned decimal&gt;.
        /// </summary>
        public static DicomUID GenerateDerivedFromUUID() => FromUUID(Guid.NewGuid());

        internal static DicomUID FromUUID(Guid uuid) => new DicomUID("2.25." + BigInteger.Parse("0" + uuid.ToString("N"), NumberStyles.HexNumber));
    }

    public sealed class DicomTransferSyntax
    {
        public DicomUID UID { get; }

        private DicomTransferSyntax(string uid) { UID = new DicomUID(uid); }

        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax("1.2.840.10008.1.2.4.50");
    }

    public class DicomDataset
    {
        internal readonly DicomTransferSyntax Syntax;

        /// <summary>
        /// Each value is the encoded bytes, a DicomDataset[] (SQ) or a DicomOtherByteFragment.
        /// </summary>
        internal readonly SortedDictionary<DicomTag, object> Items = new SortedDictionary<DicomTag, object>();

        public DicomDataset(DicomTransferSyntax syntax) { Syntax = syntax; }

        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            values = values ?? new T[0];
            if (tag.VR == "SQ")
            {
                Items[tag] = values.Cast<DicomDataset>().ToArray();
                return this;
            }
            return Add(tag, Encoding.ASCII, values.Select(v => v is DicomUID uid ? uid.UID : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray());
        }

        public DicomDataset Add(DicomTag tag, Encoding encoding, params string[] values)
        {
            byte[] bytes;
            // Only US values become binary numbers here, and every other VR except SQ goes through
            // the text path below, so a tag such as UL or FD would be stored as text, whereas
            // fo-dicom encodes each VR in its own form.
            if (tag.VR == "US")
                bytes = values.Where(v => v != "").SelectMany(v => BitConverter.GetBytes(ushort.Parse(v, CultureInfo.InvariantCulture))).ToArray();
            else
            {
                bytes = encoding.GetBytes(string.Join("\\", values));
                // Values have even length: UIs are padded with NUL, texts with a space.
                if (bytes.Length % 2 == 1) bytes = bytes.Concat(new[] { tag.VR == "UI" ? (byte)0x00 : (byte)0x20 }).ToArray();
            }
            Items[tag] = bytes;
            return this;
        }

        internal string GetString(DicomTag tag) => Encoding.ASCII.GetString((byte[])Items[tag]).TrimEnd('\0', ' ');
    }

    public class DicomOtherByteFragment : IEnumerable<IByteBuffer>
    {
        public DicomTag Tag { get; }
        public IList<IByteBuffer> Fragments { get; } = new List<IByteBuffer>();

        public DicomOtherByteFragment(DicomTag tag) { Tag = tag; }

        public IEnumerator<IByteBuffer> GetEnumerator() => Fragments.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DicomFile
    {
        private static readonly DicomUID ImplementationUID = new DicomUID("2.25.30241776129241208263630884613359593248");

        public DicomDataset Dataset { get; }

        public DicomFile(DicomDataset dataset) { Dataset = dataset; }

        public void Save(Stream stream)
        {
            var meta = new DicomDataset(null);
            meta.Items[DicomTag.FileMetaInformationVersion] = new byte[] { 0x00, 0x01 };
            meta.Add(DicomTag.MediaStorageSOPClassUID, Dataset.GetString(DicomTag.SOPClassUID));
            meta.Add(DicomTag.MediaStorageSOPInstanceUID, Dataset.GetString(DicomTag.SOPInstanceUID));
            meta.Add(DicomTag.TransferSyntaxUID, Dataset.Syntax.UID);
            meta.Add(DicomTag.ImplementationClassUID, ImplementationUID);
            var metaBytes = DicomWriter.Encode(meta);

            var w = new BinaryWriter(stream);
            w.Write(new byte[128]);
            w.Write(new byte[] { 0x44, 0x49, 0x43, 0x4D });
            DicomWriter.WriteElement(w, DicomTag.FileMetaInformationGroupLength, BitConverter.GetBytes((uint)metaBytes.Length));
            w.Write(metaBytes);
            w.Write(DicomWriter.Encode(Dataset));
            w.Flush();
        }
    }
}

namespace Dicom.Imaging
{
    public enum PixelRepresentation : ushort { Unsigned = 0, Signed = 1 }

    public enum PlanarConfiguration : ushort { Interleaved = 0, Planar = 1 }

    /// <summary>
    /// Encapsulated pixel data: each frame is one fragment after the (empty) offset table.
    /// </summary>
    public class DicomPixelData
    {
        private readonly DicomDataset dataset;
        private readonly DicomOtherByteFragment fragment;

        private DicomPixelData(DicomDataset dataset, DicomOtherByteFragment fragment)
        {
            this.dataset = dataset;
            this.fragment = fragment;
        }

        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            if (newPixelData)
            {
                var fragment = new DicomOtherByteFragment(DicomTag.PixelData);
                fragment.Fragments.Add(EmptyBuffer.Value);
                dataset.Items[DicomTag.PixelData] = fragment;
            }
            return new DicomPixelData(dataset, (DicomOtherByteFragment)dataset.Items[DicomTag.PixelData]);
        }

        public ushort BitsStored { set { dataset.Add(DicomTag.BitsStored, value); } }
        public ushort SamplesPerPixel { set { dataset.Add(DicomTag.SamplesPerPixel, value); } }
        public ushort HighBit { set { dataset.Add(DicomTag.HighBit, value); } }
        public PixelRepresentation PixelRepresentation { set { dataset.Add(DicomTag.PixelRepresentation, (ushort)value); } }
        public PlanarConfiguration PlanarConfiguration { set { dataset.Add(DicomTag.PlanarConfiguration, (ushort)value); } }

        /// <summary>
        /// This only appends the frame as one more fragment; fo-dicom's encapsulated pixel data
        /// also raises NumberOfFrames and records the frame's offset in the offset table, which
        /// stays empty here.
        /// </summary>
        public void AddFrame(IByteBuffer data) => fragment.Fragments.Add(data);
    }
}

namespace Dicom.IO
{
    /// <summary>
    /// Explicit VR little endian encoding of a data set.
    /// </summary>
    internal static class DicomWriter
    {
        private static readonly string[] LongVRs = { "OB", "OW", "OF", "SQ", "UT", "UN" };

        internal static byte[] Encode(DicomDataset dataset)
        {
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms);
                foreach (var item in dataset.Items)
                {
                    switch (item.Value)
                    {
                        case byte[] bytes:
                            WriteElement(w, item.Key, bytes);
                            break;
                        case DicomDataset[] sequence:
                            WriteElement(w, item.Key, sequence.SelectMany(ds => Item(0xE000, Encode(ds))).ToArray());
                            break;
                        case DicomOtherByteFragment fragment:
                            WriteHeader(w, item.Key, 0xFFFFFFFF);
                            foreach (var f in fragment.Fragments) w.Write(Item(0xE000, f.Data));
                            w.Write(Item(0xE0DD, new byte[0]));
                            break;
                    }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        internal static void WriteElement(BinaryWriter w, DicomTag tag, byte[] value)
        {
            WriteHeader(w, tag, (uint)value.Length);
            w.Write(value);
        }

        private static void WriteHeader(BinaryWriter w, DicomTag tag, uint length)
        {
            w.Write(tag.Group);
            w.Write(tag.Element);
            w.Write(Encoding.ASCII.GetBytes(tag.VR));
            if (LongVRs.Contains(tag.VR))
            {
                w.Write((ushort)0);
                w.Write(length);
            }
            else w.Write((ushort)length);
        }

        /// <summary>
        /// An item (FFFE,E000) or delimiter (FFFE,E0DD): tag and 4-byte length, no VR.
        /// </summary>
        private static byte[] Item(ushort element, byte[] data)
        {
            return BitConverter.GetBytes((ushort)0xFFFE).Concat(BitConverter.GetBytes(element))
                .Concat(BitConverter.GetBytes((uint)data.Length)).Concat(data).ToArray();
        }
    }
}

namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public byte[] Data { get; }

        public MemoryByteBuffer(byte[] data) { Data = data; }
    }

    public static class EmptyBuffer
    {
        public static readonly IByteBuffer Value = new MemoryByteBuffer(new byte[0]);
    }

    public static class EvenLengthBuffer
    {
        /// <summary>
        /// The buffer itself when its length is even, else a copy with one 0x00 appended.
        /// </summary>
        public static IByteBuffer Create(IByteBuffer buffer) => buffer.Data.Length % 2 == 0 ? buffer : new MemoryByteBuffer(buffer.Data.Concat(new byte[] { 0x00 }).ToArray());
    }

    public class CompositeByteBuffer : IByteBuffer
    {
        public byte[] Data { get; }

        public CompositeByteBuffer(IEnumerable<IByteBuffer> buffers) { Data = buffers.SelectMany(b => b.Data).ToArray(); }
    }
}
