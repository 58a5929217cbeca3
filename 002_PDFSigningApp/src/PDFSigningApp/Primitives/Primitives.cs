/*
 * Plain data holders for the signing flow: signature field geometry, device state, per-field
 * status, documents held as bytes or as paths with their signature counts, and a batch of files to
 * load. They carry no logic beyond constructors, one initializer and one ToString override.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Primitives
{
    [ComVisible(false)]
	public class NewSigFieldInfo
    {
        /// <summary>
        /// A new field is placed by an integer left/top corner and a size, unlike SigFieldInfo,
        /// which uses two corner points in doubles.
        /// </summary>
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Background { get; set; }
        public string Description { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// Returns the same fixed label whatever the field's data, so any list or log showing these
        /// objects shows identical text.
        /// </summary>
        public override string ToString()
        {
            return "SIGNATURE";
        }
    }

    [ComVisible(false)]
    public class SigFieldInfo
    {
        public string Name { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public int Page { get; set; }
        public string Description { get; set; }
    }

    [ComVisible(false)]
    public class DeviceInfo
    {
        public string SerialNumber { get; set; }
        public string State { get; set; }
    }

    [ComVisible(false)]
    public class FieldStatus
    {
        public string Name { get; set; }
        public FieldType FieldType { get; set; }
        public bool IsRequired { get; set; }
        public bool IsSet { get; set; }
        public string Value { get; set; }
        public bool IsVisible { get; set; }
        public string Description { get; set; }
        public string Caption { get; set; }
        public int Page { get; set; }
    }

    [ComVisible(false)]
    public class FieldsStatus
    {
        /// <summary>
        /// Starts as an empty list, so callers can add statuses to a new holder without a null
        /// check.
        /// </summary>
        public List<FieldStatus> Fields { get; set; } = new List<FieldStatus>();
    }

    public class FileRef2Bytes
    {
        /// <summary>
        /// Pairs the document ID with its raw bytes; the four signature counts stay zero until
        /// assigned.
        /// </summary>
        public FileRef2Bytes(string docId, byte[] bytes)
        {
            this.DocId = docId;
            this.Bytes = bytes;
        }
        public string DocId { get; set; }
        public byte[] Bytes { get; set; }
        public int RequiredSignaturesNum { get; set; }
        public int OptionalSignaturesNum { get; set; }
        public int SignedRequiredSignaturesNum { get; set; }
        public int SignedOptionalSignaturesNum { get; set; }
    }

    class FileRef2Path
    {
        /// <summary>
        /// Pairs a document ID with a file path instead of loaded bytes.
        /// </summary>
        public FileRef2Path(string docId, string filePath)
        {
            this.DocId = docId;
            this.FilePath = filePath;
        }
        public string DocId { get; set; }
        public string FilePath { get; set; }
    }

    [ComVisible(false)]
    public class LoadFilesData
    {
        public FileRef2Bytes[] Files { get; set; }
        public bool TextFieldsReadonly { get; set; }
    }
}
