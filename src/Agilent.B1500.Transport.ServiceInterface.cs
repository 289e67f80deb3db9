/*
 * Defines the exceptions raised by package transport and PackageTransporter, which holds a package
 * image and can return it as a stream, copy it to a file or stream, and carry it through
 * serialization. Each constructor hands its source to an AllocateStorage overload. A non-empty
 * file path is read in place through FileStorage. A stream of up to 10 MiB is copied into a
 * MemoryStorage byte array, and a larger stream is copied into a temporary file by
 * AutoFileStorage, which deletes that file on Dispose. I/O, access and security errors are
 * rethrown as PackageFileAccessException, and empty sources raise PackageNotFoundException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;

using Agilent.B1500.InterOpModels;
using Agilent.B1500.Nls;
namespace Agilent.B1500.Transport.ServiceInterface
{
    /// <exclude />
    [Serializable]
    public class TransportFunctionException : NlsException
    {
        #region Constructor
        /// <summary>
        /// Root type of the package transport errors; the other exceptions here derive from it so
        /// callers can catch them together.
        /// </summary>
        public TransportFunctionException()
            : base()
        {
        }

        public TransportFunctionException(SystemException e)
            : base(e)
        {
        }

        public TransportFunctionException(NlsException e)
            : base(e)
        {
        }

        public TransportFunctionException(TransportFunctionException e)
            : base(e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public TransportFunctionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageDataIncorrectException : TransportFunctionException
    {
        #region Constructor
        public PackageDataIncorrectException()
            : base()
        {
        }

        public PackageDataIncorrectException(SystemException e)
            : base(e)
        {
        }

        public PackageDataIncorrectException(TransportFunctionException e)
            : base(e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public PackageDataIncorrectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageDataInsufficientException : TransportFunctionException
    {
        #region Constructor
        public PackageDataInsufficientException()
            : base()
        {
        }

        public PackageDataInsufficientException(SystemException e)
            : base(e)
        {
        }

        public PackageDataInsufficientException(TransportFunctionException e)
            : base(e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public PackageDataInsufficientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageFileAccessException : TransportFunctionException
    {
        #region Constructor
        public PackageFileAccessException()
            : base()
        {
        }

        public PackageFileAccessException(SystemException e)
            : base(e)
        {
        }

        public PackageFileAccessException(TransportFunctionException e)
            : base(e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public PackageFileAccessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageImportFailureException : TransportFunctionException
    {
        #region Members
        private readonly string title;
        #endregion
        #region Constructor
        /// <summary>
        /// This overload calls the parameterless base constructor. A null title is stored as an
        /// empty string, so Title is non-null after any of the three ordinary constructors.
        /// </summary>
        public PackageImportFailureException(string title)
        {
            this.title = title == null ? string.Empty : title;
        }

        public PackageImportFailureException(string title, SystemException inner)
            : base(inner)
        {
            this.title = title == null ? string.Empty : title;
        }

        public PackageImportFailureException(string title, NlsException inner)
            : base(inner)
        {
            this.title = title == null ? string.Empty : title;
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public PackageImportFailureException(SerializationInfo info, StreamingContext context)
            : base(info,context)
        {
            // Reads back the value written by GetObjectData under the same qualified name; the two
            // names must stay identical or deserialization fails to find the entry.
            title = info.GetString(Qualify("title"));
        }
        #endregion
        #region Public properties
        public string Title
        {
            get { return title; }
        }
        #endregion
        #region ISerializable implementation
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The base data is written first, then the title, so both survive a round trip through
            // the serialization constructor above.
            info.AddValue(Qualify("title"), title);
        }
        #endregion
        #region Protected implementations
        protected override NlsMessage CreateNlsMessage(string key)
        {
            // Supplies the title as the single argument of the message, so a localized text for
            // this key can place the title in its wording.
            return new NlsMessage(key, new object[] { title });
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageNotFoundException : TransportFunctionException
    {
        #region Constructor
        public PackageNotFoundException()
            : base()
        {
        }

        public PackageNotFoundException(SystemException e)
            : base(e)
        {
        }

        public PackageNotFoundException(TransportFunctionException e)
            : base(e)
        {
        }
        #endregion
        #region Serializable public constructor
        /// <exclude />
        public PackageNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        #endregion
    }

    /// <exclude />
    [Serializable]
    public class PackageTransporter : ISerializable, IDisposable
    {
        #region Constants
        public struct Traits
        {
            /// <summary>
            /// Buffer size for every block copy in this class: 10 * 1024 * 1024 = 10,485,760 bytes
            /// per Read call.
            /// </summary>
            public const int ReadBlock = 10 * 1024 * 1024; // 10 MiB
            /// <summary>
            /// Streams whose total Length is at or below 10,485,760 bytes are kept in memory; one
            /// byte more sends them to a temporary file.
            /// </summary>
            public const long MemoryLimit = 10 * 1024 * 1024; // 10 MiB
            /// <summary>
            /// Key under which the storage object is written by GetObjectData and read by the
            /// serialization constructor.
            /// </summary>
            public const string StorageTag = "storage";
        }
        #endregion
        #region Lifetime control
        #region Inner lifetime class
        internal class Lifetime
        {
            #region Initialize
            /// <summary>
            /// Lease properties may only be changed while the lease is still in its Initial state,
            /// so later calls leave the lease as it is and just return it. With these values a
            /// remoted object lives 60 s from activation, each call lifts its remaining time to at
            /// least 20 s, and sponsors get 10 s to answer a renewal request.
            /// </summary>
            public static ILease Initialize(ILease lease)
            {
                if (lease.CurrentState == LeaseState.Initial)
                {
                    lease.InitialLeaseTime = LeaseTime;
                    lease.RenewOnCallTime = RenewOnCallTime;
                    lease.SponsorshipTimeout = SponsorshipTimeout;
                }
                return lease;
            }
            #endregion
            #region Public constants
            public static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(60);
            public static readonly TimeSpan RenewOnCallTime = TimeSpan.FromSeconds(20);
            public static readonly TimeSpan SponsorshipTimeout = TimeSpan.FromSeconds(10);
            #endregion
        }
        #endregion
        #endregion
        #region Storage
        #region Storage interface
        /// <summary>
        /// Each CreateStream call opens a new, independent stream positioned at the start of the
        /// image; the caller owns it and must dispose it.
        /// </summary>
        private interface IStorage : IDisposable
        {
            long Length { get; }
            Stream CreateStream();
        }
        #endregion
        #region Inner storage class
        [Serializable]
        private abstract class Storage : MarshalByRefObject, IStorage
        {
            #region Public length
            public long Length
            {
                get { return GetStorageLength(); }
            }
            #endregion
            #region Constructor/Destructor
            protected Storage()
            {
            }

            /// <summary>
            /// Exceptions from cleanup are swallowed so that none escapes onto the finalizer
            /// thread.
            /// </summary>
            ~Storage()
            {
                try { Dispose(false); }
                catch
                {
                }
            }
            #endregion
            #region IDisposable member
            public void Dispose()
            {
                // Finalization is suppressed only after Dispose(true) returns, so if the dispose
                // logic throws, the finalizer still gets a second chance.
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
            #region Public member
            public Stream CreateStream()
            {
                return CreateStorageStream();
            }
            #endregion
            #region MarshalByRefObject override
            public override object InitializeLifetimeService()
            {
                return PackageTransporter.Lifetime.Initialize(base.InitializeLifetimeService() as ILease);
            }
            #endregion
            #region Virtual members
            protected virtual void Dispose(bool disposing)
            {
            }

            protected abstract long GetStorageLength();
            protected abstract Stream CreateStorageStream();
            #endregion
        }
        #endregion
        #region Subtypes
        private class MemoryStorageStream : MemoryStream
        {
            #region Constructor
            /// <summary>
            /// MemoryStream(byte[]) wraps the array it is given, so the stream reads the storage's
            /// bytes directly and cannot grow past them.
            /// </summary>
            public MemoryStorageStream(byte[] array) : 
                base(array)
            {
            }
            #endregion
            #region MarshalByRefObject members override
            public override object InitializeLifetimeService()
            {
                return Lifetime.Initialize(base.InitializeLifetimeService() as ILease);
            }
            #endregion
            #region MemoryStream members override
            /// <summary>
            /// The buffer is marked [In, Out], so that remoting copies the bytes read back to a
            /// remote caller; the host's MemoryStream.Read does not mark it.
            /// </summary>
            public override int Read([In, Out] byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, count);
            }
            #endregion
        }

        private class FileStorageStream : FileStream
        {
            #region Constructor
            /// <summary>
            /// FileStorageStream is the stream type FileStorage hands out, always opened with
            /// FileMode.Open and FileAccess.Read.
            /// </summary>
            public FileStorageStream(string path, FileMode mode, FileAccess access) :
                base(path, mode, access)
            {
            }
            #endregion
            #region MarshalByRefObject members override
            public override object InitializeLifetimeService()
            {
                return Lifetime.Initialize(base.InitializeLifetimeService() as ILease);
            }
            #endregion
        }
        #endregion
        #region Types
        [Serializable]
        private class MemoryStorage : Storage
        {
            private byte[] storage;

            public MemoryStorage(Stream stream)
            {
                // The array covers only the bytes from the current position to the end. For
                // example, Length 5000 at Position 1000 gives a 4000-byte array.
                storage = new byte[stream.Length - stream.Position];
                // Read may give fewer bytes than asked for, so it is called until the array is
                // full or the stream ends.
                for (int offset = 0; offset < storage.Length; )
                {
                    int nread = stream.Read(storage, offset, storage.Length - offset);
                    // If the stream ends early, the loop stops and the unfilled tail of the array
                    // stays zero.
                    if (nread <= 0)
                        break;
                    offset += nread;
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Swapping in an empty array releases the image for collection and makes Length
                // report 0 afterwards.
                this.storage = new byte[0];
                base.Dispose(disposing);
            }

            protected override long GetStorageLength()
            {
                return storage.Length;
            }

            protected override Stream CreateStorageStream()
            {
                return new MemoryStorageStream(storage);
            }
        }

        [Serializable]
        private class FileStorage : Storage
        {
            protected string storage;

            public FileStorage(string storage)
            {
                // The path is stored and the file opened for reading and closed at once, so a
                // missing or unreadable file fails here rather than at the first CreateStream.
                FileInfo fi = new FileInfo(this.storage = storage);
                fi.OpenRead().Close();
            }

            protected override long GetStorageLength()
            {
                // Length is read from disk on each call, so it follows any later change to the
                // file's size.
                return new FileInfo(storage).Length;
            }

            protected override Stream CreateStorageStream()
            {
                return new FileStorageStream(storage, FileMode.Open, FileAccess.Read);
            }
        }

        [Serializable]
        private class AutoFileStorage : FileStorage
        {
            public AutoFileStorage(AutoFileStream stream) : base(stream.Detach())
            {
                GC.SuppressFinalize(storage);
            }

            /// <summary>
            /// Path.GetTempFileName creates an empty temporary file, which lets the base
            /// constructor's open check pass and lets FileMode.Open below succeed.
            /// </summary>
            public AutoFileStorage(Stream stream) : base(Path.GetTempFileName())
            {
                try
                {
                    using (FileStream fs = new FileStream(storage, FileMode.Open, FileAccess.ReadWrite))
                    {
                        byte[] data = new byte[Traits.ReadBlock];
                        for (; ; )
                        {
                            // Copies from the source's current position to its end in 10 MiB
                            // blocks; a 25 MiB remainder takes reads of 10, 10 and 5 MiB, then a
                            // read of 0 ends the loop.
                            int nread = stream.Read(data, 0, data.Length);
                            if (nread <= 0)
                                break;
                            fs.Write(data, 0, nread);
                        }
                    }
                    GC.SuppressFinalize(storage);
                }
                catch
                {
                    // On any failure during the copy, the temporary file is deleted before the
                    // exception is rethrown, so no partial file remains.
                    File.Delete(storage);
                    throw;
                }
            }

            /// <summary>
            /// Deleting the file runs for both disposing and finalizing calls, so the temporary
            /// file is also removed when the object is only finalized. Errors are ignored so that
            /// the base Dispose still runs.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                try
                {
                    File.Delete(storage);
                    GC.ReRegisterForFinalize(storage);
                }
                catch
                {
                }
                base.Dispose(disposing);
            }
        }
        #endregion
        #endregion
        #region Members
        /// <summary>
        /// Set by every constructor to the storage chosen by an AllocateStorage overload.
        /// Dispose(true) releases it, and GetObjectData serializes it.
        /// </summary>
        private IStorage storage;
        #endregion
        #region Constructors
        public PackageTransporter(string fileName)
        {
            // A null path raises ArgumentNullException and an empty path raises ArgumentException;
            // neither is wrapped into a transport exception.
            if (fileName == null)
                throw new ArgumentNullException();
            if (fileName.Length == 0)
                throw new ArgumentException();
            storage = AllocateStorage(fileName);
        }

        public PackageTransporter(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException();
            storage = AllocateStorage(stream);
        }

        public PackageTransporter(AutoFileStream stream)
        {
            if (stream == null)
                throw new ArgumentNullException();
            storage = AllocateStorage(stream);
        }
        #endregion
        #region Serializable public constructor
        protected PackageTransporter(SerializationInfo info, StreamingContext context)
        {
            // The storage read from the stream is opened, and its bytes are copied into new
            // storage chosen by AllocateStorage(Stream): memory for up to 10 MiB, a temporary file
            // above that. The received storage is then disposed by the using block, which for a
            // temporary-file storage deletes its file.
            using (IStorage storage = (IStorage)info.GetValue(Traits.StorageTag, typeof(IStorage)))
            using (new AutoRef(storage))
            using (Stream stream = storage.CreateStream())
            using (new AutoRef(stream))
            {
                this.storage = AllocateStorage(stream);
            }
        }
        #endregion
        #region Destructor/Dispose
        ~PackageTransporter()
        {
            // Exceptions are swallowed so that none escapes onto the finalizer thread.
            try { Dispose(false); }
            catch { }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Storage is touched only on the disposing path. A finalizer can also run on an object
            // whose constructor threw before storage was set, and the storage objects have
            // finalizers of their own.
            if (disposing)
                storage.Dispose();
        }
        #endregion
        #region ISerializable implementation
        /// <summary>
        /// Callers up the stack must hold the SerializationFormatter permission, or the demand
        /// throws a SecurityException before the storage is written.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the storage object itself under StorageTag; the serialization constructor
            // reads it back as IStorage.
            info.AddValue(Traits.StorageTag, storage);
        }
        #endregion
        #region Public interface
        public Stream CreateImageStream()
        {
            // Returns a new stream on each call, starting at the image's first byte. For
            // file-backed storage it is a read-only FileStream, so the caller must dispose it to
            // release the file handle.
            return storage.CreateStream();
        }

        public void StoreTo(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException();
            if (fileName.Length == 0)
                throw new ArgumentException();
            // FileMode.Create in CreateImageFile overwrites an existing file at this path,
            // truncating it first.
            CreateImageFile(fileName);
        }

        public void StoreTo(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException();
            // The image is written at the target stream's current position, and the target stream
            // is left open.
            CreateImageFile(stream);
        }
        #endregion
        #region Private helpers
        private void CreateImageFile(string fileName)
        {
            try
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    // The using block closes the file even when the copy throws, before the error
                    // is wrapped.
                    CopyImageTo(fs);
                }
            }
            catch (IOException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (SecurityException e)
            {
                throw new PackageFileAccessException(e);
            }
        }

        private void CreateImageFile(Stream stream)
        {
            try
            {
                // Same error mapping as the path overload, but the caller's stream is neither
                // created nor closed here.
                CopyImageTo(stream);
            }
            catch (IOException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (SecurityException e)
            {
                throw new PackageFileAccessException(e);
            }
        }

        private void CopyImageTo(Stream stream)
        {
            // Opens a fresh stream on the storage, so the copy always starts at the first byte of
            // the image, whatever streams the caller already has open.
            using (Stream inStream = storage.CreateStream())
            {
                // A new 10 MiB buffer is allocated on every copy, whatever the image size.
                byte[] buffer = new byte[Traits.ReadBlock];
                for (; ; )
                {
                    int nread = inStream.Read(buffer, 0, buffer.Length);
                    if (nread <= 0)
                        break;
                    stream.Write(buffer, 0, nread);
                }
            }
        }

        private static IStorage AllocateStorage(string fileName)
        {
            try
            {
                // FileInfo.Length throws FileNotFoundException, an IOException, for a missing
                // file, which is then wrapped as PackageFileAccessException. An existing zero-byte
                // file raises PackageNotFoundException instead.
                FileInfo info = new FileInfo(fileName);
                if (info.Length == 0)
                    throw new PackageNotFoundException();
                // The file is used in place and not copied, so changes made to it later show
                // through CreateImageStream.
                return new FileStorage(fileName);
            }
            catch (IOException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (SecurityException e)
            {
                throw new PackageFileAccessException(e);
            }
        }

        private static IStorage AllocateStorage(Stream stream)
        {
            try
            {
                // Length is read from the stream, so the stream must support seeking. The size
                // test uses the total Length, while the storage constructors copy only from the
                // current Position onward.
                if (stream.Length == 0)
                    throw new PackageNotFoundException();
                // For example, a 4 KiB stream becomes a MemoryStorage, while a 12 MiB stream
                // exceeds the 10 MiB limit and is copied to a temporary file.
                if (stream.Length <= Traits.MemoryLimit)
                    return new MemoryStorage(stream);
                return new AutoFileStorage(stream);
            }
            catch (IOException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (SecurityException e)
            {
                throw new PackageFileAccessException(e);
            }
        }

        private static IStorage AllocateStorage(AutoFileStream stream)
        {
            try
            {
                // An empty stream raises PackageNotFoundException. Any non-empty stream becomes
                // file-backed storage whatever its size, because this overload has no in-memory
                // path.
                if (stream.Length == 0)
                    throw new PackageNotFoundException();
                return new AutoFileStorage(stream);
            }
            catch (IOException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PackageFileAccessException(e);
            }
            catch (SecurityException e)
            {
                throw new PackageFileAccessException(e);
            }
        }
        #endregion
    }
}
