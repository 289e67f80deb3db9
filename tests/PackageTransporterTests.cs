/*
 * Exercises PackageTransporter built from a file path and from a stream. Each image is read back
 * whole, from the first byte, every time. Empty input counts as not found, and a missing file or
 * folder counts as an access failure. Streams longer than Traits.MemoryLimit are expected to give
 * file-backed images. StoreTo writes either to a path or into an open stream. Each test instance
 * makes its own temporary folder in its constructor, and xUnit's call to Dispose deletes that
 * folder with everything in it.
 */
using System;
using System.IO;

using Agilent.B1500.Transport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Transport.ServiceInterface.Tests
{
    public class PackageTransporterTests : IDisposable
    {
        #region Helpers
        /// <summary>
        /// A random name under the temp path gives each test instance a folder of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PackageTransporterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Copies a new image stream to its end and disposes it, so calling this twice on one
        /// package shows whether each image starts at the first byte.
        /// </summary>
        internal static byte[] ReadImage(PackageTransporter package)
        {
            using (Stream stream = package.CreateImageStream())
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Returns the bytes from index from to the end; for 100 bytes and from 40, that is the 60
        /// bytes at indices 40 to 99.
        /// </summary>
        private static byte[] Tail(byte[] data, int from)
        {
            byte[] tail = new byte[data.Length - from];
            Array.Copy(data, from, tail, 0, tail.Length);
            return tail;
        }

        /// <summary>
        /// Byte i is i % 251 + 1, so values run from 1 to 251 and none is zero; a copy shifted by
        /// fewer than 251 bytes therefore differs from the original.
        /// </summary>
        internal static byte[] Pattern(long length)
        {
            byte[] data = new byte[length];
            for (long i = 0; i < length; i++)
                data[i] = (byte)(i % 251 + 1);
            return data;
        }

        /// <summary>
        /// A stream whose Read gives at most 7 bytes at a time, as a network or remote stream may.
        /// </summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data)
            {
            }

            /// <summary>
            /// Capping each Read at 7 bytes gives a short image to any reader that stops after one
            /// Read call.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 7));
            }
        }
        #endregion
        #region From a file
        [Fact]
        public void FilePackageGivesItsBytesFromTheStartEachTime()
        {
            byte[] data = Pattern(5000);
            using (PackageTransporter package = new PackageTransporter(WriteFile("in.pkg", data)))
            {
                Assert.Equal(data, ReadImage(package));
                Assert.Equal(data, ReadImage(package));
            }
        }

        [Fact]
        public void EmptyFileIsNotFoundAndMissingFileCannotBeAccessed()
        {
            string empty = WriteFile("empty.pkg", new byte[0]);
            // A file of zero bytes is expected to count as no package, while a path with no file
            // behind it is an access failure.
            Assert.Throws<PackageNotFoundException>(() => new PackageTransporter(empty));
            Assert.Throws<PackageFileAccessException>(() => new PackageTransporter(Path.Combine(folder, "missing.pkg")));
        }
        #endregion
        #region From a stream
        [Fact]
        public void StreamPackageKeepsOnlyTheBytesFromItsPosition()
        {
            byte[] data = Pattern(100);
            MemoryStream stream = new MemoryStream(data);
            // Only the 60 bytes from position 40 onward are expected in the image.
            stream.Position = 40;
            using (PackageTransporter package = new PackageTransporter(stream))
            {
                Assert.Equal(Tail(data, 40), ReadImage(package));
            }
            Assert.Throws<PackageNotFoundException>(() => new PackageTransporter(new MemoryStream()));
            using (PackageTransporter package = new PackageTransporter(new TrickleStream(data)))
            {
                Assert.Equal(data, ReadImage(package));
            }
        }

        [Fact]
        public void StreamUpToTheLimitStaysInMemoryAndLargerGoesToATemporaryFile()
        {
            // Exactly MemoryLimit bytes are expected to give a memory image, and one byte more a
            // file-backed image.
            using (PackageTransporter package = new PackageTransporter(new MemoryStream(Pattern(PackageTransporter.Traits.MemoryLimit))))
            using (Stream image = package.CreateImageStream())
            {
                Assert.IsAssignableFrom<MemoryStream>(image);
            }
            byte[] data = Pattern(PackageTransporter.Traits.MemoryLimit + 1);
            PackageTransporter large = new PackageTransporter(new MemoryStream(data));
            using (Stream image = large.CreateImageStream())
            {
                Assert.IsAssignableFrom<FileStream>(image);
            }
            // The large package must still give all of its data after an earlier image stream was
            // opened and closed.
            Assert.Equal(data, ReadImage(large));
            large.Dispose();
            // After Dispose, a new image is expected to fail with IOException or a subclass of it.
            Assert.ThrowsAny<IOException>(() => large.CreateImageStream());
        }
        #endregion
        #region StoreTo
        [Fact]
        public void StoreToPathReplacesAnExistingFile()
        {
            byte[] data = Pattern(300);
            // The target starts with 1000 bytes and the package has 300, so an exact match shows
            // that the old file was replaced and not just overwritten at its start.
            string target = WriteFile("out.pkg", Pattern(1000));
            using (PackageTransporter package = new PackageTransporter(new MemoryStream(data)))
            {
                package.StoreTo(target);
            }
            Assert.Equal(data, File.ReadAllBytes(target));
        }

        [Fact]
        public void StoreToStreamWritesAtItsPositionAndLeavesItOpen()
        {
            byte[] data = Pattern(300);
            MemoryStream target = new MemoryStream();
            // The two leading bytes leave the position at 2, so the package must land after them,
            // for 302 bytes in all, and the stream must still be writable afterwards.
            target.Write(new byte[] { 7, 7 }, 0, 2);
            using (PackageTransporter package = new PackageTransporter(new MemoryStream(data)))
            {
                package.StoreTo(target);
            }
            Assert.True(target.CanWrite);
            Assert.Equal(302, target.Length);
            Assert.Equal(data, Tail(target.ToArray(), 2));
        }

        [Fact]
        public void StoreToAFolderThatDoesNotExistCannotBeAccessed()
        {
            using (PackageTransporter package = new PackageTransporter(new MemoryStream(Pattern(10))))
            {
                // The folder named none is never created, so the write cannot open its target.
                Assert.Throws<PackageFileAccessException>(() => package.StoreTo(Path.Combine(folder, "none", "out.pkg")));
            }
        }
        #endregion
    }
}
