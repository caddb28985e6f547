using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Reflection;

using Agilent.ModularInstruments.Core.Utility;

namespace Agilent.ModularInstruments.Core.FileSystem
{
    /// <summary>
    /// A simple file system to manage firmware, settings, and compensation files.
    /// 
    /// This uses an in-memory dictionary to store files.  Clients are responsible for 
    /// storing this file system to a backing store using LoadFromBackingStore() and 
    /// StoreToBackingStore(). 
    /// 
    /// This filesystem uses a header when writing out the directory to the file to signify the version and
    /// size of the file.  If an uninitailzed file or bad file is detected during LoadFromBackingStore, it
    /// will create an empty filesystem.
    /// </summary>
    public class BasicFileSystem : IFileSystem
    {
        #region Backing Store Header

        /// <summary>
        /// On-storage layout: two little-endian Int32 values, version then total length, followed
        /// by the gzip-compressed serialized catalog. The stored length includes the 8 header
        /// bytes.
        /// </summary>
        private struct BackingStoreHeader
        {
            public int mVersion;
            public int mLength;
        }

        private const int BACKINGSTORE_VERSION = 1; // for later upgradeability

        // sizeof( Version ) + sizeof( Length )
        private const int SIZEOF_BACKINGSTORE_HEADER = 8;

        #endregion

        private bool mIsInitialized;
        private readonly Stream mReadStream;
        private readonly Stream mWriteStream;
        private readonly int mMaxSize;
        private readonly IErrorLog mErrorLog;
        private Dictionary<IDirectoryItem, byte[]> mCatalog;

        public BasicFileSystem(Stream readStream, Stream writeStream, int maxSize)
            : this(readStream, writeStream, maxSize, null)
        {
        }

        public BasicFileSystem(Stream readStream, Stream writeStream, int maxSize, IErrorLog errorLog)
        {
            this.mReadStream = readStream;  // stream for reading initially, shared by calling object.
            this.mWriteStream = writeStream; // Stream writing the backing store, shared by calling obj.

            this.mMaxSize = maxSize;
            this.mErrorLog = errorLog;
        }

        public void LoadFromBackingStore()
        {
            // The resolver is hooked only while deserializing and is always removed in the finally
            // block.
            AppDomain.CurrentDomain.AssemblyResolve += Support.ResolveAssembly;
            try
            {

                if (mReadStream == null)
                {
                    mCatalog = new Dictionary<IDirectoryItem, byte[]>();
                }
                else
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder accepts only the catalog's own types, so other types in the
                    // stored data fail to deserialize.
                    formatter.Binder = new DirectoryItemBinder();

                    try
                    {
                        // The header is read from the start of the stream, whatever its position
                        // was.
                        mReadStream.Seek(0, System.IO.SeekOrigin.Begin);
                        BackingStoreHeader header = ReadBackingStoreHeader(mReadStream);

                        if (header.mLength == 0)
                        {
                            //empty file system.
                            mCatalog = new Dictionary<IDirectoryItem, byte[]>();
                        }
                        else
                        {
                            byte[] buffer = new byte[header.mLength];
                            // Reads the bytes after the header until the buffer is full or the stream ends.
                            int offset = 0;
                            int bytesRead;
                            while (offset < buffer.Length && (bytesRead = mReadStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                            {
                                offset += bytesRead;
                            }

                            MemoryStream memStream = new MemoryStream(buffer);

                            // reposition
                            memStream.Seek(0, System.IO.SeekOrigin.Begin);

                            GZipStream gzipStream = new GZipStream(memStream, CompressionMode.Decompress);
                            mCatalog = (Dictionary<IDirectoryItem, byte[]>)(formatter.Deserialize(gzipStream));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any load failure gives an empty catalog instead of an exception, so
                        // unformatted or corrupt flash still yields a usable file system.
                        if (mErrorLog != null )
                        {
                            mErrorLog.AddError( ex.Message );
                        }
                        mCatalog = new Dictionary<IDirectoryItem, byte[]>();
                    }
                }

                // Set even after a failed load, so LazyInitialize does not reload. The next store
                // then overwrites the bad contents.
                mIsInitialized = true;
                IsDirty = false;
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= Support.ResolveAssembly;
            }
        }

        public void StoreToBackingStore()
        {
            // Writes only when something changed since the last load or store, and only when a
            // write stream exists.
            if (IsDirty && mWriteStream != null)
            {
                MemoryStream tempMemoryStream = new MemoryStream(); // serialize it to memory, then calc length.

                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(tempMemoryStream, mCatalog);

                // this locks the tempMemoryStream object, we can't write to it anymore. Grr.
                tempMemoryStream.Flush();
                tempMemoryStream.Close();

                // workaround for GzipStream issue that loses the written data in memorystream.
                // it closed the gzipstream, then use the serialized data into our new memorystream.

                // Here, buffer' contains serialized data, we must not send to
                // our gzipstream/memorystream because they are closed by serializer above.
                // need to debug if trying to optimize for speed. not important here.
                byte[] buffer = tempMemoryStream.ToArray();

                // create our new memory stream for GZipStream->WriteToBackingStore 
                tempMemoryStream = new MemoryStream();

                // write out placeholder, we will compute header length after we know the full contents.
                byte[] content = new byte[SIZEOF_BACKINGSTORE_HEADER];
                // Reserves 8 bytes at the front. The header is filled in only once the compressed
                // length is known.
                tempMemoryStream.Write(content, 0, content.Length);

                GZipStream gzipStream = new GZipStream(tempMemoryStream, CompressionMode.Compress);
                gzipStream.Write(buffer, 0, buffer.Length);

                gzipStream.Flush();
                tempMemoryStream.Flush();

                // close, but don't dispose yet, the filestream needs it.
                gzipStream.Close();

                byte[] GZipBytes = tempMemoryStream.ToArray();

                // The limit covers the 8-byte header plus the compressed data, and is checked
                // before the write stream is touched.
                if (GZipBytes.Length > mMaxSize)
                {
                    throw new Exception(string.Format("File system too large to write to backing store (requires {0}, available {1})", GZipBytes.Length, mMaxSize));
                }
          
                // write header information now that stream is closed.
                WriteBackingStoreHeader( GZipBytes );
                 
                mWriteStream.Seek(0, System.IO.SeekOrigin.Begin);
                mWriteStream.Write(GZipBytes, 0, GZipBytes.Length);
                mWriteStream.Flush();

                IsDirty = false;
            }
        }

        public bool IsDirty { get; private set; }

        /// <summary>
        /// Returns a copy of the keys, so callers cannot change the catalog through it.
        /// </summary>
        public List<IDirectoryItem> Catalog
        {
            get
            {
                LazyInitialize();
                return new List<IDirectoryItem>(mCatalog.Keys);
            }
        }

        public void Remove(string name)
        {
            IDirectoryItem item = this.Find(name);
            if (item == null)
            {
                throw new FileNotFoundException(name);
            }
            mCatalog.Remove(item);
            IsDirty = true;
        }

        /// <summary>
        /// Names are case-insensitive. An existing entry is replaced under a new DirectoryItem with
        /// a fresh timestamp, and the array is stored without copying.
        /// </summary>
        public void Write(string name, byte[] contents)
        {
            IDirectoryItem item = this.Find(name);
            if (item != null)
            {
                mCatalog.Remove(item);
            }
            item = new DirectoryItem(name, contents.Length);
            mCatalog[item] = contents;
            IsDirty = true;
        }

        public byte[] Read(string name)
        {
            IDirectoryItem item = this.Find(name);
            if (item == null)
            {
                throw new FileNotFoundException(string.Format("File not found: {0}", name));
            }
            return mCatalog[item];
        }

        private void LazyInitialize()
        {
            if (!mIsInitialized)
                this.LoadFromBackingStore();
        }

        /// <summary>
        /// Linear scan that matches names case-insensitively.
        /// </summary>
        private IDirectoryItem Find(string name)
        {
            LazyInitialize();
            foreach (IDirectoryItem item in mCatalog.Keys)
            {
                if (item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        #region Backing Store Header CTOR and DTOR Wrappers

        /// <summary>
        /// Writes the header information into the begining of content.
        /// Call this after the stream contents are known and the length is known.
        /// </summary>
        /// <param name="content"></param>
        private static void WriteBackingStoreHeader( byte [] content )
        {
            // Writes the version and the total length, header included, over the first 8 bytes of
            // content. For a 500-byte array the length field is 500.
            BackingStoreHeader header ;

            // assumes our memorystream is broken out into this format.
            // this is why we don't do directly, but instead construct then write separately.
            header.mVersion = 1;
            header.mLength = content.Length;

            // calculate length 
            byte[] shortContent = BitConverter.GetBytes(header.mVersion);
            int index = 0;
            Array.Copy(shortContent, 0, content, index, shortContent.Length);
            index += shortContent.Length;

            shortContent = BitConverter.GetBytes(header.mLength);
            Array.Copy(shortContent, 0, content, index, shortContent.Length);
        }


        private BackingStoreHeader ReadBackingStoreHeader( Stream readStream )
        {
            BackingStoreHeader header;


            byte[] content = new byte[4];
            int length = readStream.Read(content, 0, 4);
            // An empty stream counts as an empty file system, not an error.
            if (length == 0)
            {
                header.mVersion = 0;
                header.mLength = 0;
                return header;
            }

            header.mVersion = BitConverter.ToInt32(content, 0);
            switch (header.mVersion)
            {
                case 1:
                    readStream.Read(content, 0, 4);
                    header.mLength = BitConverter.ToInt32(content, 0);
                    // currently stored length doesn't include 8 bytes of header.
                    header.mLength -= SIZEOF_BACKINGSTORE_HEADER;
                    break;

                default:
                    throw new Exception(string.Format("Unrecognized backing store version ({0}), uninitialized content?", header.mVersion));
            }

            // some error checking for empty content or bad section.
            if (header.mLength > mMaxSize || header.mLength < 0)
            {
                throw new Exception(string.Format("Invalid backing store field: length ({0}), uninitialized content?", header.mLength));
            }

            return header;
        }

        #endregion        
    }

    /// <summary>
    /// Maps stored type names onto the types in this assembly and rejects anything outside the
    /// allowed list.
    /// </summary>
    internal class DirectoryItemBinder : System.Runtime.Serialization.SerializationBinder
    {
        // 1. if agilent.modular, replace with agilent.modularinstruments (due to rename in IL3.6.1)
        // 2. replace assembly name with the Core assembly name if not matching 
        // known entries in the 'FilesToAssembly' executing assembly Resource table 

        readonly Dictionary<string, Type> mKnownTypes = new Dictionary<string, Type>(StringComparer.CurrentCultureIgnoreCase);

        // types that make up the serialized catalog; nothing else is bound.
        readonly List<Type> mAllowedTypes = new List<Type>();

        public DirectoryItemBinder()
        {
            Type type = typeof(DirectoryItem);
            mKnownTypes[type.FullName] = type;

            type = typeof(Dictionary<IDirectoryItem, byte[]>);
            mKnownTypes[type.FullName] = type;

            type = typeof(KeyValuePair<IDirectoryItem, byte[]>);
            mKnownTypes[type.FullName] = type;

            mAllowedTypes.AddRange(mKnownTypes.Values);
            mAllowedTypes.Add(typeof(KeyValuePair<IDirectoryItem, byte[]>[]));
            // Also allows the array of key-value pairs and the default comparer type, both of
            // which the dictionary serializes along with its entries.
            mAllowedTypes.Add(EqualityComparer<IDirectoryItem>.Default.GetType());
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            string tempTypeName = typeName;
            string coreAssemblyName = Assembly.GetExecutingAssembly().FullName;

            if (Regex.IsMatch(tempTypeName,
                @"Agilent\.Modular\.",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tempTypeName = Regex.Replace(tempTypeName,
                    @"Agilent\.Modular\.",
                    @"Agilent.ModularInstruments.",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // Rewrites a generic argument that names a Core type into IDirectoryItem in this
            // assembly, whatever assembly version was stored.
            if (Regex.IsMatch(tempTypeName,
                @"(.*)\[[a-z][0-9], *Agilent\.ModularInstruments\.Core[^\]]+\](.*)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                tempTypeName = Regex.Replace(tempTypeName,
                    @"(.*)\[[a-z][0-9], *Agilent\.ModularInstruments\.Core[^\]]+\](.*)",
                    String.Format("$1[{0}, {1}]$2", typeof(IDirectoryItem).FullName, coreAssemblyName),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // Points any remaining Core type reference at the executing assembly's full name.
            if (Regex.IsMatch(tempTypeName, @"\[( *Agilent\.ModularInstruments\.Core\.[^,]+), *[^\]]+\]"))
            {
                tempTypeName = Regex.Replace(tempTypeName,
                    @"\[( *Agilent\.ModularInstruments\.Core\.[^,]+), *[^\]]+\]",
                    String.Format("[$1, {0}]", coreAssemblyName),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // Tests use Type Aliasing to fool the BinaryFormatter into using
            // a test assembly that is unloaded by the time the test driver runs instrLoadCvs.
            // So we will search in our own core assembly for a matching type first.
            // BinaryFormatter.GetType() can put the type in the cache for next time (undocumented and not shown)
            // which made the test failure intermittently.
            // Note the test sets the type-alias and serializes a component.

            Type resolvedType;
            // Known names resolve from this assembly first, so an alias recorded at serialization
            // time cannot redirect them.
            if (mKnownTypes.ContainsKey(tempTypeName))
            {
                resolvedType = mKnownTypes[tempTypeName];
            }
            else
            {
                resolvedType = Type.GetType(string.Format("{0}, {1}", tempTypeName, assemblyName));
            }

            // Unknown or unresolvable types throw here, and the load then falls back to an empty
            // catalog.
            if (resolvedType == null || !mAllowedTypes.Contains(resolvedType))
            {
                throw new System.Runtime.Serialization.SerializationException(
                    string.Format("Unexpected type in file system catalog: {0}, {1}", typeName, assemblyName));
            }

            return resolvedType;
        }
    }

    [Serializable]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class DirectoryItem : IComparable, IDirectoryItem
    {
        private const int CURRENT_VERSION = 1;

        public DirectoryItem(string name, int size)
        {
            this.Version = CURRENT_VERSION;
            this.Name = name;
            this.Size = size;
            this.LastModified = DateTime.Now;
        }

        public DirectoryItem(string name, int size, DateTime lastModified)
        {
            this.Version = CURRENT_VERSION;
            this.Name = name;
            this.Size = size;
            this.LastModified = lastModified;
        }

        public int Version { get; private set; }
        public string Name { get; private set; }
        public int Size { get; set; }
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Orders items by Name using culture-sensitive, case-sensitive comparison, unlike the
        /// case-insensitive lookup in Find.
        /// </summary>
        public int CompareTo(object obj)
        {
            DirectoryItem other = obj as DirectoryItem;
            if (other == null)
                throw new NotImplementedException(string.Format("Comparison of DirectoryItem to {0} not implemented", obj.GetType()));
            return this.Name.CompareTo(other.Name);
        }
    }
}
