/*
 * Checks that package exceptions get their text from the message texts. An import failure names
 * its title in its message, and both survive a binary serialization round trip. A thrown not-found
 * exception has its own text, which is neither its type name nor another exception's text. A
 * wrapping exception keeps the caught one as its InnerException.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Agilent.B1500.Transport.ServiceInterface;
using Xunit;

namespace Agilent.B1500.Transport.ServiceInterface.Tests
{
    public class NlsExceptionTests
    {
        [Fact]
        public void ImportFailureNamesItsTitleAndKeepsItThroughSerialization()
        {
            PackageImportFailureException sent = new PackageImportFailureException("Sweep.pkg");
            Assert.Contains("Sweep.pkg", sent.Message);

            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream wire = new MemoryStream())
            {
                formatter.Serialize(wire, sent);
                // Rewind so that Deserialize reads from the first byte that Serialize wrote.
                wire.Position = 0;
                PackageImportFailureException received = (PackageImportFailureException)formatter.Deserialize(wire);
                Assert.Equal(sent.Title, received.Title);
                Assert.Equal(sent.Message, received.Message);
            }
        }

        [Fact]
        public void ThrownExceptionCarriesItsOwnTextAndWrappingKeepsTheInner()
        {
            PackageNotFoundException e = Assert.Throws<PackageNotFoundException>(() => new PackageTransporter(new MemoryStream()));
            // A message equal to the full type name would mean that NlsMessage found no stored
            // text and gave back its key.
            Assert.NotEqual(typeof(PackageNotFoundException).FullName, e.Message);
            Assert.NotEqual(new PackageFileAccessException().Message, e.Message);

            PackageDataIncorrectException wrapper = new PackageDataIncorrectException(e);
            Assert.Same(e, wrapper.InnerException);
        }
    }
}
