/*
 * Declares the dispatch-only COM interface, under a fixed GUID, through which script calls the
 * control's four methods; every argument and answer is a string.
 */
using System;
using System.Runtime.InteropServices;

namespace ESignActiveX
{
    [ComVisible(true),
Guid("6F3B2C1E-8A47-4D0B-9C55-2E7A9B1D4F60"),
InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IESignPDF
    {
        string GetText(string SourceFile, string destinationFile);

        string PDFSigner(string Valueoffile, string thumbPrint, string Desingation, string Location);

        string SignFile(string SourceFile, string destinationFile);

        string Certificate(string tosigned);
    }
}
