// Runs Mono's own xsp4 server (Debian mono-xsp4 4.2, /usr/lib/mono/4.5/xsp4.exe) on this machine's
// Mono 6.8, where it cannot start as it is: xsp4.exe names the TLS classes of Mono.Security
// (Mono.Security.Protocol.Tls: SecurityProtocolType, PrivateKeySelectionCallback, SslServerStream ...),
// which Mono.Security 4.0 no longer has, so its Main class, XSPWebSource and XSPWorker fail to load.
// This launcher writes a copy of xsp4.exe beside itself whose references to those classes name this
// assembly instead (MonoSecurityTls.cs: the same names, for plain HTTP; --https is not available),
// and that keeps xsp's server in the first AppDomain (see Retarget), then runs the copy's Main with the
// given options. Everything else is xsp's own code, unchanged.
// Run: mono stubs/Xsp/bin/Debug/net48/Xsp.exe --address 127.0.0.1 --port 8080 --applications /:<site dir>
// (xsp4's options; the site's directory is taken as given or from the current directory).
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Xsp
{
    public static class XspLauncher
    {
        public static int Main(string[] args)
        {
            // Debian's mono-xsp4 installs xsp4.exe beside Mono's own 4.5 assemblies.
            string xsp4 = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "xsp4.exe");
            string copy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xsp4.exe");
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(xsp4))
            {
                Retarget(xsp4, copy);
            }
            return AppDomain.CurrentDomain.ExecuteAssembly(copy, args);
        }

        private static void Retarget(string source, string target)
        {
            var self = typeof(XspLauncher).Assembly.GetName();
            using (var module = ModuleDefinition.ReadModule(source))
            {
                var reference = new AssemblyNameReference(self.Name, self.Version);
                module.AssemblyReferences.Add(reference);
                foreach (var type in module.GetTypeReferences().Where(t => t.Namespace == "Mono.Security.Protocol.Tls"))
                {
                    type.Scope = reference;
                }
                // xsp4 moves a single application's server into the site's AppDomain, which loads
                // xsp4.exe by name from Mono's folder (the unchanged copy, which cannot load its server
                // classes); the copy keeps the server in this domain, as xsp4 does when it serves several
                // applications (the site's domain then runs only XSPApplicationHost and XSPWorkerRequest).
                var debugMain = module.GetType("Mono.WebServer.XSP.Server").Methods.Single(m => m.Name == "DebugMain" && m.Parameters.Count == 4);
                var single = debugMain.Body.Instructions.Single(i => i.Operand is MethodReference m && m.Name == "GetSingleApp");
                single.Next.Next.OpCode = OpCodes.Ldc_I4_0; // was ldarg root, in "if (root && vapp != null)"
                module.Write(target + ".tmp");
            }
            File.Copy(target + ".tmp", target, true);
            File.Delete(target + ".tmp");
        }
    }
}
