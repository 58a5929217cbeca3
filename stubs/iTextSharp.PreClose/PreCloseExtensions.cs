// Stand-in for the PreClose(exclusionSizes, fieldNames) overload of a patched iTextSharp 4.1.6,
// which is not served (the served port has PreClose(exclusionSizes) only): one signature for all
// the named fields. The appearance's own field is signed as usual; the other named signature
// fields get the same signature dictionary as their value, set while PreClose writes the
// document, so one signature covers them all.
using System.Linq;
using System.util;

namespace iTextSharp.text.pdf
{
    public static class PreCloseExtensions
    {
        public static void PreClose(this PdfSignatureAppearance appearance, INullValueDictionary<PdfName, int> exclusionSizes, string[] fieldNames)
        {
            appearance.SignatureEvent = new SharedSignature(appearance, fieldNames);
            appearance.PreClose(exclusionSizes);
        }

        private class SharedSignature : PdfSignatureAppearance.ISignatureEvent
        {
            private readonly PdfSignatureAppearance appearance;
            private readonly string[] fieldNames;

            public SharedSignature(PdfSignatureAppearance appearance, string[] fieldNames)
            {
                this.appearance = appearance;
                this.fieldNames = fieldNames;
            }

            /// <summary>Called by PreClose after it set the own field's value, before it writes.</summary>
            public void GetSignatureDictionary(PdfDictionary sig)
            {
                var fields = appearance.Stamper.AcroFields;
                var signature = fields.GetFieldItem(appearance.FieldName)?.GetWidget(0)?.Get(PdfName.V);
                if (signature == null)
                    return;
                foreach (var name in fieldNames.Where(n => n != appearance.FieldName))
                {
                    var item = fields.GetFieldItem(name);
                    if (item == null)
                        continue;
                    var widget = item.GetWidget(0);
                    widget.Put(PdfName.V, signature);
                    var flags = widget.GetAsNumber(PdfName.F)?.IntValue ?? 0;
                    widget.Put(PdfName.F, new PdfNumber(flags | PdfAnnotation.FLAGS_LOCKED));
                    item.MarkUsed(fields, AcroFields.Item.WRITE_MERGED | AcroFields.Item.WRITE_WIDGET | AcroFields.Item.WRITE_VALUE);
                }
            }
        }
    }
}
