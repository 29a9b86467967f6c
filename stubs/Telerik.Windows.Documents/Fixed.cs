// Stand-in for Telerik Documents (fixed documents): a PDF document source is the file it names; no PDF
// parser or renderer is rebuilt.
using System;

namespace Telerik.Windows.Documents.Fixed
{
    public class PdfDocumentSource
    {
        public PdfDocumentSource(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
        public DocumentChangedEventArgs(object oldDocument, object newDocument) { OldDocument = oldDocument; NewDocument = newDocument; }
        public object OldDocument { get; private set; }
        public object NewDocument { get; private set; }
    }
}
