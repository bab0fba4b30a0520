// Stand-in for Windows' certificate selection dialog (X509Certificate2UI of System.Security.dll),
// which throws NotImplementedException under Mono. It shows nothing and answers what a user who
// accepts the dialog picks: the first certificate offered, or all of them for MultiSelection.
namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection,
        MultiSelection
    }

    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (selectionFlag == X509SelectionFlag.SingleSelection && certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }
            else
            {
                selected.AddRange(certificates);
            }
            return selected;
        }
    }
}
