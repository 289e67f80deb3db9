/*
 * Checks that packages made in a second AppDomain arrive whole in the test's domain, both from a
 * memory stream and from an AutoFileStream. It also checks that the AutoFileStream's temporary
 * file is gone once the received package is disposed. PackageService runs in the other domain
 * through CreateInstanceAndUnwrap, and the finally block unloads that domain even when an assert
 * fails.
 */
using System;
using System.IO;

using Agilent.B1500.InterOpModels;
using Agilent.B1500.Transport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Transport.ServiceInterface.Tests
{
    /// <summary>
    /// Made in a second AppDomain: builds packages there and returns them across the boundary.
    /// </summary>
    public class PackageService : MarshalByRefObject
    {
        public PackageTransporter FromStream(byte[] data)
        {
            return new PackageTransporter(new MemoryStream(data));
        }

        /// <summary>
        /// The path comes back through out so that the caller can check the file after the package
        /// is disposed; rewinding the stream lets the package see all of the data.
        /// </summary>
        public PackageTransporter FromAutoFile(byte[] data, out string path)
        {
            AutoFileStream stream = new AutoFileStream();
            path = stream.Name;
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
            return new PackageTransporter(stream);
        }
    }

    public class RemotingTests
    {
        [Fact]
        public void PackagesArriveWholeAcrossAppDomainsAndTheSenderFreesItsFile()
        {
            AppDomainSetup setup = new AppDomainSetup();
            // Pointing ApplicationBase at the test assembly's folder lets the new domain load this
            // assembly to create PackageService.
            setup.ApplicationBase = Path.GetDirectoryName(typeof(PackageService).Assembly.Location);
            AppDomain domain = AppDomain.CreateDomain("service", null, setup);
            try
            {
                PackageService service = (PackageService)domain.CreateInstanceAndUnwrap(
                    typeof(PackageService).Assembly.FullName, typeof(PackageService).FullName);
                byte[] data = PackageTransporterTests.Pattern(4000);

                using (PackageTransporter package = service.FromStream(data))
                {
                    Assert.Equal(data, PackageTransporterTests.ReadImage(package));
                }

                string path;
                using (PackageTransporter package = service.FromAutoFile(data, out path))
                {
                    Assert.Equal(data, PackageTransporterTests.ReadImage(package));
                }
                // The file was made in the other domain, yet disposing the package here is
                // expected to have deleted it.
                Assert.False(File.Exists(path));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
