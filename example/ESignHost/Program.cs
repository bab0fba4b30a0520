// Example host: does the part of Internet Explorer and of the page's script, which create the control,
// ask it for IObjectSafety before scripting it, and call its methods on the files named on the command line.
using System;
using System.IO;
using System.Linq;
using ESignActiveX;

namespace ESignHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The host builds the control itself and asks IObjectSafety about the interface ID of
            // IESignPDF. The HRESULT and both option masks are only printed, and the host carries
            // on whatever they say.
            ESignPDF control = new ESignPDF();
            Guid iid = typeof(IESignPDF).GUID;
            int supported, enabled;
            int answer = ((IObjectSafety)control).GetInterfaceSafetyOptions(ref iid, out supported, out enabled);
            Console.WriteLine("IObjectSafety: " + answer + ", supported options " + supported + ", enabled options " + enabled);

            IESignPDF script = control;
            // With no arguments the command is empty and falls through to the usage text. Each
            // command must also have its exact argument count, and pdfsigner needs at least one
            // input file after OUTDIR.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "gettext" && args.Length == 1)
            {
                // GetText here, and Certificate below, get null for every argument.
                Console.WriteLine(script.GetText(null, null));
            }
            else if (command == "certificate" && args.Length == 1)
            {
                Console.WriteLine(script.Certificate(null));
            }
            else if (command == "signfile" && args.Length == 3)
            {
                Console.WriteLine(script.SignFile(args[1], args[2]));
            }
            else if (command == "pdfsigner" && args.Length > 5)
            {
                // Example: "pdfsigner T D L out a.pdf b.pdf" gives the inputs a.pdf and b.pdf.
                // They are sent Base64-encoded and joined with '$', with T, D and L as thumbprint,
                // designation and location.
                string[] inputs = args.Skip(5).ToArray();
                string signed = script.PDFSigner(string.Join("$", inputs.Select(f => Convert.ToBase64String(File.ReadAllBytes(f)))), args[1], args[2], args[3]);
                // These two answers are error codes rather than signed files, and the host exits
                // with 1 for them.
                if (signed == "-1" || signed == "-2")
                {
                    Console.WriteLine(signed);
                    return 1;
                }
                // The answer holds one Base64 PDF per input, separated by '$' and paired with the
                // inputs by index. So a.pdf above is written as out/signed-a.pdf.
                string[] parts = signed.Split('$');
                for (int i = 0; i < parts.Length; i++)
                {
                    string output = Path.Combine(args[4], "signed-" + Path.GetFileName(inputs[i]));
                    File.WriteAllBytes(output, Convert.FromBase64String(parts[i]));
                    Console.WriteLine(output);
                }
            }
            else
            {
                Console.WriteLine("usage: ESignHost.exe gettext | certificate | signfile IN.pdf OUT.pdf"
                    + " | pdfsigner THUMBPRINT DESIGNATION LOCATION OUTDIR IN.pdf...");
                // Exit code 2 marks a usage error, and the 0 below marks a completed command.
                return 2;
            }
            return 0;
        }
    }
}
