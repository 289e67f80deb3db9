using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace Agilent.B1500.InterOpModels
{
    /// <exclude />
    public class AutoFileStream : FileStream
    {
        #region Members
        /// <summary>
        /// The temporary file that this stream deletes; null once Detach has handed it over.
        /// </summary>
        private string path;
        #endregion
        #region Constructor
        public AutoFileStream()
            : this(Path.GetTempFileName())
        {
        }

        private AutoFileStream(string path)
            : base(path, FileMode.Open, FileAccess.ReadWrite)
        {
            this.path = path;
        }
        #endregion
        #region Public interface
        /// <summary>
        /// Closes the stream and hands its file over to the caller, who must delete it.
        /// </summary>
        public string Detach()
        {
            string detached = path;
            path = null;
            Close();
            return detached;
        }
        #endregion
        #region FileStream override
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                if (path != null)
                {
                    File.Delete(path);
                    path = null;
                }
            }
        }
        #endregion
    }

    /// <exclude />
    public class AutoRef : IDisposable
    {
        #region Members
        private readonly MarshalByRefObject target;
        private readonly ClientSponsor sponsor;
        #endregion
        #region Constructor
        /// <summary>
        /// A remote target gets a lease sponsor, which keeps it alive until Dispose. A local
        /// target needs none.
        /// </summary>
        public AutoRef(object target)
        {
            if (!RemotingServices.IsTransparentProxy(target))
                return;
            this.target = (MarshalByRefObject)target;
            sponsor = new ClientSponsor();
            sponsor.Register(this.target);
        }
        #endregion
        #region IDisposable member
        public void Dispose()
        {
            if (sponsor == null)
                return;
            sponsor.Unregister(target);
            sponsor.Close();
        }
        #endregion
    }
}
