/*
 * Checks how an AutoFileStream hands its temporary file to a package. A package made from the
 * stream keeps the file after the stream is disposed, and the file is gone once the package is
 * disposed. An empty stream makes no package, so the stream still holds the file and deletes it
 * when it is disposed.
 */
using System.IO;

using Agilent.B1500.InterOpModels;
using Agilent.B1500.Transport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Transport.ServiceInterface.Tests
{
    public class AutoFileStreamTests
    {
        [Fact]
        public void PackageTakesTheFileOverAndDeletesItOnDispose()
        {
            byte[] data = PackageTransporterTests.Pattern(2000);
            AutoFileStream stream = new AutoFileStream();
            string path = stream.Name;
            stream.Write(data, 0, data.Length);
            stream.Position = 0;

            PackageTransporter package = new PackageTransporter(stream);
            // The package is expected to have taken over the file, so disposing the stream must
            // leave the file in place.
            stream.Dispose();
            Assert.True(File.Exists(path));
            Assert.Equal(data, PackageTransporterTests.ReadImage(package));

            package.Dispose();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void StreamWithoutHandOverDeletesItsFileAndAnEmptyOneIsNotFound()
        {
            string path;
            using (AutoFileStream stream = new AutoFileStream())
            {
                path = stream.Name;
                Assert.True(File.Exists(path));
                // The stream is new and empty, so building a package is expected to throw; nothing
                // takes the file over.
                Assert.Throws<PackageNotFoundException>(() => new PackageTransporter(stream));
            }
            Assert.False(File.Exists(path));
        }
    }
}
