using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ShopSRM
{
    // ЁЯЗмЁЯЗз ENGLISH: WebView2 SRM entry point with embedded DLL bootstrap support.
    // ЁЯЗоЁЯЗй BAHASA INDONESIA: Titik masuk WebView2 SRM dengan dukungan pengekstrakan DLL tertanam.
    // ЁЯЗиЁЯЗ│ ф╕нцЦЗ: х╕жца╕шпТф╕Очиосх╗║шзгхОЛхЕехПгчЪДх╜УхЙН WebView2 SRMуАВ
    // ЁЯЗ╢ЁЯЗж ╪з┘Д╪╣╪▒╪и┘К╪й: ┘Ж┘В╪╖╪й ╪п╪о┘И┘Д SRM ╪з┘Д╪н╪з┘Д┘К╪й ┘Е╪╣ ╪е┘Е┘Г╪з┘Ж┘К╪й ╪з╪│╪к╪о╪▒╪з╪м ╪з┘Д┘Е┘Г╪к╪и╪з╪к ╪з┘Д┘Е╪╢┘Е┘Ж╪й.
    // ЁЯЗ╡ЁЯЗ╣ PORTUGU├КS: Ponto de entrada atual do WebView2 SRM com extra├з├гo de DLLs embutidas.
    // ЁЯЗкЁЯЗ╕ ESPA├СOL: Punto de entrada actual de WebView2 SRM con extracci├│n de DLLs integradas.
    // ЁЯЗ╖ЁЯЗ║ ╨а╨г╨б╨б╨Ъ╨Ш╨Щ: ╨в╨╡╨║╤Г╤Й╨╕╨╣ ╨│╨╗╨░╨▓╨╜╤Л╨╣ ╨▓╤Е╨╛╨┤ WebView2 SRM ╤Б ╤Б╨╛╤Е╤А╨░╨╜╨╡╨╜╨╕╨╡╨╝ ╨▓╤Б╤В╤А╨╛╨╡╨╜╨╜╤Л╤Е DLL-╤Д╨░╨╣╨╗╨╛╨▓.
    internal static class WebView2Program
    {
        /// <summary>
        /// Windows Forms and the WebView2 COM objects need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // ЁЯЗмЁЯЗз ENGLISH: Register dynamic resolver for embedded WebView2 assemblies.
            // ЁЯЗоЁЯЗй BAHASA INDONESIA: Mendaftarkan resolver dinamis untuk assembly WebView2 tertanam.
            // ЁЯЗиЁЯЗ│ ф╕нцЦЗ: ц│ихЖМх╡МхЕе WebView2 чиЛх║ПщЫЖчЪДхКицАБшзгцЮРхЩиуАВ
            // ЁЯЗ╢ЁЯЗж ╪з┘Д╪╣╪▒╪и┘К╪й: ╪к╪│╪м┘К┘Д ┘Е╪н┘Д┘Д ╪п┘К┘Ж╪з┘Е┘К┘Г┘К ┘Д┘Е┘Г╪к╪и╪з╪к WebView2 ╪з┘Д┘Е╪╢┘Е┘Ж╪й.
            // ЁЯЗ╡ЁЯЗ╣ PORTUGU├КS: Registra resolvedor din├вmico para os assemblies WebView2 embutidos.
            // ЁЯЗкЁЯЗ╕ ESPA├СOL: Registra un resolvedor din├бmico para los ensamblados WebView2 integrados.
            // ЁЯЗ╖ЁЯЗ║ ╨а╨г╨б╨б╨Ъ╨Ш╨Щ: ╨а╨╡╨│╨╕╤Б╤В╤А╨╕╤А╤Г╨╡╤В ╨┤╨╕╨╜╨░╨╝╨╕╤З╨╡╤Б╨║╨╕╨╣ ╤А╨╡╨╖╨╛╨╗╨▓╨╡╤А ╨┤╨╗╤П ╨▓╤Б╤В╤А╨╛╨╡╨╜╨╜╤Л╤Е ╤Б╨▒╨╛╤А╨╛╨║ WebView2.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;

            // ЁЯЗмЁЯЗз ENGLISH: Ensure native loader exists before WebView2 initialization.
            // ЁЯЗоЁЯЗй BAHASA INDONESIA: Memastikan loader native tersedia sebelum inisialisasi WebView2.
            // ЁЯЗиЁЯЗ│ ф╕нцЦЗ: хЬи WebView2 хИЭхзЛхМЦхЙНчбоф┐ЭхОЯчФЯхКаш╜╜хЩихнШхЬиуАВ
            // ЁЯЗ╢ЁЯЗж ╪з┘Д╪╣╪▒╪и┘К╪й: ╪з┘Д╪к╪г┘Г╪п ┘Е┘Ж ┘И╪м┘И╪п ┘Е╪н┘Е┘Д ╪з┘Д┘Ж╪╕╪з┘Е ┘Е╪н┘Д┘К┘Л╪з ┘В╪и┘Д ╪к┘З┘К╪ж╪й ┘Ж╪╕╪з┘Е WebView2.
            // ЁЯЗ╡ЁЯЗ╣ PORTUGU├КS: Garante que o loader nativo exista antes da inicializa├з├гo do WebView2.
            // ЁЯЗкЁЯЗ╕ ESPA├СOL: Asegura que el cargador nativo exista antes de inicializar WebView2.
            // ЁЯЗ╖ЁЯЗ║ ╨а╨г╨б╨б╨Ъ╨Ш╨Щ: ╨Ю╨▒╨╡╤Б╨┐╨╡╤З╨╕╤В╤М ╨╜╨░╨╗╨╕╤З╨╕╨╡ ╨╜╨░╤В╨╕╨▓╨╜╨╛╨│╨╛ ╨╖╨░╨│╤А╤Г╨╖╤З╨╕╨║╨░ ╨┤╨╛ ╨╕╨╜╨╕╤Ж╨╕╨░╨╗╨╕╨╖╨░╤Ж╨╕╨╕ WebView2.
            ExtractEmbeddedResource("WebView2Loader.dll", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll"));

            // Both settings must be applied before any form or control is created, so they come
            // before the main form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateMainForm());
        }

        /// <summary>
        /// Mono loads a class's field types when it compiles the method that creates it, so the form,
        /// whose fields are WebView2 types, is created outside Main, after the resolver is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Form CreateMainForm()
        {
            return new SrmMainForm();
        }

        /// <summary>
        /// The runtime raises this only after its normal probing fails. The resource is looked up
        /// by the bare file name, for example "Microsoft.Web.WebView2.Core.dll", so the embedded
        /// name must match exactly.
        /// </summary>
        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            // ЁЯЗмЁЯЗз ENGLISH: Expose embedded WebView2 managed DLLs from the executable.
            // ЁЯЗоЁЯЗй BAHASA INDONESIA: Menampilkan DLL managed WebView2 tertanam dari file executable.
            // ЁЯЗиЁЯЗ│ ф╕нцЦЗ: ф╗ОхПпцЙзшбМцЦЗф╗╢ф╕нцЪ┤щЬ▓х╡МхЕечЪД WebView2 чобчРЖхЭЧуАВ
            // ЁЯЗ╢ЁЯЗж ╪з┘Д╪╣╪▒╪и┘К╪й: ╪е╪к╪з╪н╪й ┘Е┘Г╪к╪и╪з╪к WebView2 ╪з┘Д┘Е╪п┘Е╪м╪й ┘Е┘Ж ┘Е┘Д┘Б ╪з┘Д╪к┘Ж┘Б┘К╪░.
            // ЁЯЗ╡ЁЯЗ╣ PORTUGU├КS: Expondo DLLs gerenciadas do WebView2 embutidas no execut├бvel.
            // ЁЯЗкЁЯЗ╕ ESPA├СOL: Exponiendo DLLs gestionadas de WebView2 integradas en el ejecutable.
            // ЁЯЗ╖ЁЯЗ║ ╨а╨г╨б╨б╨Ъ╨Ш╨Щ: ╨Я╤А╨╡╨┤╨╛╤Б╤В╨░╨▓╨╗╤П╨╡╤В ╨▓╤Б╤В╤А╨╛╨╡╨╜╨╜╤Л╨╡ ╤Г╨┐╤А╨░╨▓╨╗╤П╨╡╨╝╤Л╨╡ DLL WebView2 ╨╕╨╖ ╨╕╤Б╨┐╨╛╨╗╨╜╤П╨╡╨╝╨╛╨│╨╛ ╤Д╨░╨╣╨╗╨░.
            string assemblyFileName = new AssemblyName(args.Name).Name + ".dll";

            // Only the two WebView2 managed libraries are served from resources. Any other name
            // returns null, so the runtime's normal failure for that assembly still applies.
            if (assemblyFileName != "Microsoft.Web.WebView2.Core.dll" &&
                assemblyFileName != "Microsoft.Web.WebView2.WinForms.dll")
                return null;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyFileName))
            {
                if (stream == null)
                    return null;

                // The whole resource is held in memory. An assembly loaded from bytes has no file
                // location on disk.
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return Assembly.Load(buffer);
            }
        }

        /// <summary>
        /// Copies a manifest resource to disk once. It does nothing when the target already exists
        /// or the resource is absent.
        /// </summary>
        private static void ExtractEmbeddedResource(string resourceName, string targetPath)
        {
            // An existing file is never overwritten, so a loader already beside the program is
            // kept even if the embedded copy differs.
            if (File.Exists(targetPath))
                return;

            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // If the resource is missing, nothing is written and startup continues; the
                // missing loader only surfaces once WebView2 initializes.
                if (input == null)
                    return;

                using (FileStream output = File.Create(targetPath))
                    input.CopyTo(output);
            }
        }
    }
}
