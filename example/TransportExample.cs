using System;
using System.IO;

using Agilent.B1500.Transport.ServiceInterface;

namespace Agilent.B1500.Transport.Example
{
    /// <summary>
    /// Stands in for the remoting service that hands packages out: it lives in a second AppDomain
    /// and returns each package across the boundary.
    /// </summary>
    public class PackageService : MarshalByRefObject
    {
        public PackageTransporter Open(string fileName)
        {
            return new PackageTransporter(fileName);
        }
    }

    /// <summary>
    /// TransportExample.exe &lt;package file&gt; &lt;output file&gt;
    /// </summary>
    public static class TransportExample
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TransportExample.exe <package file> <output file>");
                return 2;
            }
            AppDomain domain = AppDomain.CreateDomain("PackageService");
            try
            {
                PackageService service = (PackageService)domain.CreateInstanceAndUnwrap(
                    typeof(PackageService).Assembly.FullName, typeof(PackageService).FullName);
                using (PackageTransporter package = service.Open(Path.GetFullPath(args[0])))
                {
                    package.StoreTo(args[1]);
                }
                Console.WriteLine("{0} bytes stored to {1}", new FileInfo(args[1]).Length, args[1]);
                return 0;
            }
            catch (TransportFunctionException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
