/*
 * Packs the files a subclass supplies into one container file and later unpacks them into an
 * extraction folder, keeping each file's modified time in an IFileTimesStorage. The container
 * holds a 4-byte payload length written low byte first, then a UTF-8 JSON header with the version,
 * the created time and an ordered items array of name, size and modified time. After the header
 * comes, for each item in header order, a fixed marker followed by the raw file bytes. Create
 * writes all of this and fills _items and _itemslist; Init or FetchHeader rebuild both lists from
 * an existing container. Extract must run after one of these, because it walks _itemslist to
 * compute every entry's byte offset.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quatetec.Cloud
{
    public abstract class FileContainer
    {
        #region Our consts & vars

        public const string FILENAME = "_FileContainer.pak";
        /// <summary>
        /// Immutable header entry: the file name without its directory, the byte size, and the
        /// modified time recorded when the file was packed.
        /// </summary>
        public class Item
        {
            private string _fileName;
            private long _size;
            private DateTime _modified;

            public DateTime Modified { get { return _modified; } }
            public string FileName { get { return _fileName; } }
            public long Size { get { return _size; } }

            public Item(string sFilename, long size, DateTime dtModified)
            {
                _fileName = sFilename;
                _size = size;
                _modified = dtModified;
            }

            /// <summary>
            /// Gives the name, the size in brackets, then the time in the current culture's format,
            /// e.g. "a.txt [120] " followed by the date.
            /// </summary>
            public override string ToString() {
                return _fileName + " [" + _size.ToString() + "] " + _modified.ToString();
            }

        }
        private const string LOGTAG = "FileContainer";
        /// <summary>
        /// Header entries keyed by bare file name; this stays null until Init, FetchHeader or
        /// Create has run, which is what IsInitialized reports.
        /// </summary>
        protected Dictionary<string, Item> _items;
        /// <summary>
        /// Same entries in header order; Extract derives each entry's offset from this order and
        /// the sizes, so it must match the order in which the data was written.
        /// </summary>
        private List<Item> _itemslist;
        private string _version;
        private DateTime _created;
        /// <summary>
        /// Marker bytes written before every file's data; Extract checks them at each computed
        /// offset to detect that offsets and data no longer line up.
        /// </summary>
        private const string SANITYCHECK = "54n17ych3ck";

        private string _filePathContainer;
        protected string _extractionPath;

        /// <summary>
        /// Shared time store: Create reads recorded times from it, and Extract writes the packed
        /// item times into it and saves it.
        /// </summary>
        protected IFileTimesStorage _modifiedTimes;


        #endregion

        #region Properties

        /// <summary>
        /// Override this to get the container content validated (e.g. signature)
        /// </summary>
        /// <returns>the files to pack, or null if the content should not be packed</returns>
        protected abstract List<string> GetFiles(bool validateContent);
        
        public DateTime Created { get { return _created; } }

        public bool IsInitialized { get { return _items != null; } }

        public string FilePath { get { return _filePathContainer; } }

        public Dictionary<string, Item> Items { get { return _items; } }

        #endregion

        #region Init
        /// <summary>
        /// Only stores paths; nothing is read until Init, FetchHeader or Create is called. The
        /// container always lives at containerPath combined with FILENAME.
        /// </summary>
        public FileContainer(string containerPath, string extractionPath, IFileTimesStorage modifiedTimes) {
            _filePathContainer = Path.Combine(containerPath, FILENAME);
            _extractionPath = extractionPath;
            _modifiedTimes = modifiedTimes;
        }

        /// <summary>
        /// Returning true leaves an entry unwritten, but Extract still advances the offset past its
        /// marker and data.
        /// </summary>
        protected virtual bool SkipExtract(Item item) {
            return false;
        }

        /// <summary>
        /// Validate the content after we have extracted (e.g. readable, signature check)
        /// </summary>
        /// <returns>null if valid, or error message</returns>
        protected virtual string ValidateExtractedContent(string fileName, string filePath) {
            return null;
        }

        protected virtual void OnExtractedFileReplacing(string fileName, string filePath) {
        }

        protected virtual void OnExtractedFileReplaced(string fileName, string filePath) {
        }

        /// <summary>
        /// Override this to use a different path/filename on extraction
        /// </summary>
        protected virtual string GetExtractedFileName(Item item) {
            return item.FileName;
        }
        #endregion

        public bool Exists()
        {
            return File.Exists(_filePathContainer);
        }

        /// <summary>
        /// Loads the header if a container exists, otherwise starts with empty item lists, so
        /// IsInitialized becomes true either way.
        /// </summary>
        public void Init()
        {
            if (File.Exists(_filePathContainer))
            {
                FetchHeader();
            }
            else
            {

                _items = new Dictionary<string, Item>();
                _itemslist = new List<Item>();
            }
        }

        public bool Create()
        {
            //Force validation before we pack
            List<string> filenamesToPack = GetFiles(true);
            // A null list from GetFiles means validation refused packing; nothing is changed,
            // including the current item lists.
            if (filenamesToPack == null) return false;

            //clear here too in case we are re-triggered and have already files
            _items = new Dictionary<string, Item>();
            _itemslist = new List<Item>();

            JObject joFileContainer = new JObject();
            _version = "1.0";
            joFileContainer["version"] = _version;
            _created = NTPServerRequest.Get();
            joFileContainer["created"] = _created;

            JArray joFileitems = new JArray();
            // Header and item lists are built before any file data is written. Inputs with the
            // same bare name all appear in the header and list, but the dictionary keeps only the
            // last one.
            foreach (var sInputFilePath in filenamesToPack)
            {
                var length = new FileInfo(sInputFilePath).Length;
                var sFilenameOnly = Path.GetFileName(sInputFilePath);

                // A stored time wins; MinValue means none was recorded, so the file's own UTC last
                // write time is used instead.
                var dt = _modifiedTimes[sFilenameOnly];
                if (dt == DateTime.MinValue) {
                    //Get from direct...
                    dt = new FileInfo(sInputFilePath).LastWriteTimeUtc;
                }

                var joFileInfo = new JObject();
                joFileInfo["filename"] = sFilenameOnly;
                joFileInfo["size"] = length;
                joFileInfo["modified"] = dt;
                joFileitems.Add(joFileInfo);

                var item = new Item(sFilenameOnly, length, dt);
                _items[sFilenameOnly] = item;

                _itemslist.Add(item);
            }
            joFileContainer["items"] = joFileitems;

            string s = "";
            try {
                // Dates are written as UTC, so the times FetchHeader reads back do not depend on
                // the local time zone.
                s = JsonConvert.SerializeObject(joFileContainer, Formatting.None, new JsonSerializerSettings {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                });
            }
            catch (Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "FileContainer.Create", LogLevel.Error);
                // Passing false because the container file has not been opened yet, so the reset
                // only reloads whatever container is already on disk.
                _ResetAfterFailedCreate(false);
                return false;
            }

            NTPServerRequest.Get();
            AppBase.AppBase.Singleton.Logging.Log("Container: CreateFile " + _filePathContainer);
            var vbSanityCheck = Encoding.UTF8.GetBytes(SANITYCHECK);
            var bSucceeded = false;
            BinaryWriter bw = null;
            try
            {
                // FileMode.Create truncates an existing container. If the stream cannot be opened,
                // bw stays null, which later tells the reset that no file was touched.
                using (bw = new BinaryWriter(new FileStream(_filePathContainer, FileMode.Create)))
                {
                    var vbPayload = Encoding.UTF8.GetBytes(s);
                    var nPayloadLength = vbPayload.Length;

                    //write payload size
                    byte[] vbPayloadSizeBytes = new byte[4];
                    // Length prefix: a 300-byte payload is written as 0x2C 0x01 0x00 0x00, and the
                    // first entry then starts at offset 304.
                    _ConvertToBytes(vbPayloadSizeBytes, 0, nPayloadLength);
                    bw.Write(vbPayloadSizeBytes);
                    //then payload
                    bw.Write(vbPayload);
                    int nFileoffset = 4 + nPayloadLength;

                    foreach(var inputFilepath in filenamesToPack)
                    {
                        //retry copy in case we have locks
                        var nErrCount = 0;
                        do {
                            try
                            {
                                byte[] vbFile = File.ReadAllBytes(inputFilepath);
                                // Seeking to the entry's start on every attempt makes a retry
                                // after a partial write overwrite that data instead of appending
                                // after it.
                                bw.Seek(nFileoffset, SeekOrigin.Begin);
                                bw.Write(vbSanityCheck);
                                bw.Write(vbFile);
                                // Advanced only after a complete write, so the next entry starts
                                // directly after this one's marker and bytes.
                                nFileoffset += vbSanityCheck.Length + vbFile.Length;
                                break;
                            }
                            catch (IOException fe)
                            {
                                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, fe, "Read/Write entry " + nErrCount.ToString(), LogLevel.Error);
                                nErrCount++;
                            }
                        } while (nErrCount < 3);

                        //contine error throws
                        if (nErrCount >= 3)
                            throw new IOException("Cannot pack " + inputFilepath);
                    }

                    // Reached only when every file was packed; any exception, including the
                    // IOException after three failed attempts, leaves this false.
                    bSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Cannot write init file.", LogLevel.Error);
            }
            finally
            {
                if (bw != null)
                    bw.Close();
            }

            if (!bSucceeded) {
                // If the stream was opened, the half-written container is deleted; either way the
                // header is reloaded so the item lists match the disk again.
                _ResetAfterFailedCreate(bw != null);
                return false;
            }

            AppBase.AppBase.Singleton.Logging.Log("Container: Done with  " + filenamesToPack.Count.ToString() + " entries");
            return true;
        }

        /// <summary>
        /// When the delete succeeds, or nothing was touched, FetchHeader rebuilds the lists from
        /// disk and yields empty lists if no container remains. If the delete fails, the lists are
        /// emptied directly while the partial file stays.
        /// </summary>
        void _ResetAfterFailedCreate(bool fileTouched) {
            if (fileTouched) {
                try {
                    File.Delete(_filePathContainer);
                }
                catch (Exception ex) {
                    AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Cannot delete partial init file.", LogLevel.Error);
                    _items = new Dictionary<string, Item>();
                    _itemslist = new List<Item>();
                    return;
                }
            }
            FetchHeader();
        }

        /// <summary>
        /// Resets both item lists first, so a missing or unreadable container leaves empty,
        /// initialized lists rather than stale ones.
        /// </summary>
        public void FetchHeader()
        {
            AppBase.AppBase.Singleton.Logging.Log("Container: Fetch Header for: " + _filePathContainer);
            _items = new Dictionary<string, Item>();
            _itemslist = new List<Item>();

            if (!File.Exists(_filePathContainer))
                return;

            BinaryReader br = null;
            try
            {
                br = new BinaryReader(new FileStream(_filePathContainer, FileMode.Open));

                // Reads the prefix written by _ConvertToBytes; BitConverter uses the machine's
                // byte order, which matches that prefix on little-endian platforms.
                int nPayloadSize = BitConverter.ToInt32(br.ReadBytes(4), 0);
                byte[] vb = br.ReadBytes(nPayloadSize);
                JObject joInit = JObject.Parse(Encoding.UTF8.GetString(vb));
                _version = (string)joInit["version"];
                _created = (DateTime)joInit["created"];
                JArray joNames = joInit["items"] as JArray;

                // Without an items array, the version and created time are kept but the lists stay
                // empty.
                if (joNames == null) {
                    AppBase.AppBase.Singleton.Logging.Warn("SYNC", "FileContainer: Error loading file header. No Array");
                    return;
                }
                for (int i = 0; i < joNames.Count; i++)
                {
                    var joItem = (JObject)joNames[i];
                    string sFileName = (string)joItem["filename"];
                    int size = (int)joItem["size"];
                    DateTime dt = (DateTime)joItem["modified"];

                    var sPath = Path.Combine(_extractionPath, sFileName);
                    var item = new Item(sFileName, size, dt);
                    // A duplicate name overwrites the dictionary entry, but every entry is still
                    // appended to the list, which keeps Extract's offsets aligned with the data.
                    _items[sFileName] = item;

                    _itemslist.Add(item);
                }
            }
            catch (Exception ex)
            {
                // Read and parse errors are only logged; entries read before the error stay in the
                // lists.
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Cannot read or open file.", LogLevel.Error);
            }
            finally
            {
                if (br != null)
                    br.Close();
            }
        }


        /// <summary>
        /// Copies each entry to a .downloading temp file, lets the subclass validate it, then
        /// replaces the target and records the item's time. Returns true if at least one entry was
        /// replaced.
        /// </summary>
        public bool Extract()
        {
            AppBase.AppBase.Singleton.Logging.Log("Container: Extract for: " + _filePathContainer);
            if (!File.Exists(_filePathContainer))
            {
                // With no container on disk, the lists are emptied and nothing is extracted.
                _items = new Dictionary<string, Item>();
                _itemslist = new List<Item>();
                return false;
            }

            var bExtracted = false;
            var nCountTotal = -1;
            var nCountExtracted = 0;
            BinaryReader br = null;
            try
            {
                br = new BinaryReader(new FileStream(_filePathContainer, FileMode.Open));

                int nPayloadSize =  BitConverter.ToInt32(br.ReadBytes(4), 0);
                // The first entry begins right after the 4-byte prefix and the JSON header.
                long nOffset = 4 + nPayloadSize;
                for (int i=0; i < _itemslist.Count; i++)
                {
                    var item = _itemslist[i];

                    // Skipped entries still move the offset, so later entries are read from the
                    // right place.
                    if (SkipExtract(item)) {
                        nOffset += SANITYCHECK.Length + item.Size;
                        continue;
                    }

                    //retry copy in case we have locks
                    var nErrCount = 0;
                    do {
                        try
                        {
                            br.BaseStream.Seek(nOffset, SeekOrigin.Begin);

                            byte[] sanitycheck = br.ReadBytes(SANITYCHECK.Length);
                            string sanitycheckStr = Encoding.UTF8.GetString(sanitycheck);
                            // A mismatching marker means the offsets are out of step with the
                            // data, so extraction stops for all remaining entries. The finally
                            // block still saves the times of entries already replaced.
                            if (sanitycheckStr != SANITYCHECK)
                                return bExtracted;

                            var vb = br.ReadBytes((int)item.Size);

                            var sPath = Path.Combine(_extractionPath, GetExtractedFileName(item));
                            // Rejects names such as "../x" that resolve outside the extraction
                            // folder; such an entry is skipped without a retry.
                            if (!_IsInsideExtractionPath(sPath)) {
                                AppBase.AppBase.Singleton.Logging.Log("SYNC", "Container: not extracting " + item.FileName + ": path outside of extraction folder");
                                break;
                            }
                            // Writing to a temp name first keeps the existing file intact until
                            // the new content has passed validation.
                            var sPathTmp = sPath + ".downloading";
                            File.WriteAllBytes(sPathTmp, vb);

                            var invalidMsg = ValidateExtractedContent(item.FileName, sPathTmp);
                            // Rejected content is removed and the entry skipped; the old file at
                            // sPath is left as it was.
                            if (invalidMsg  != null) {
                                File.Delete(sPathTmp);
                                AppBase.AppBase.Singleton.Logging.Log("SYNC", "Container: not extracting " + item.FileName + ": " + invalidMsg);
                                break;
                            }


                            OnExtractedFileReplacing(item.FileName, sPath);
                            // Delete comes before Move because File.Move throws when the target
                            // already exists.
                            File.Delete(sPath);
                            File.Move(sPathTmp, sPath);
                            OnExtractedFileReplaced(item.FileName, sPath);
                            // Keyed by the item's own name even when GetExtractedFileName changed
                            // the target; with FileModifiedStorage this also stamps the file's
                            // last write time.
                            _modifiedTimes[item.FileName] = item.Modified;


                            bExtracted = true;
                            nCountExtracted++;

                            break;
                        }
                        catch (Exception fe)
                        {
                            // A failure in any step of this attempt retries the whole entry from
                            // the seek; after three failures the entry is left out.
                            AppBase.AppBase.Singleton.Logging.Exception(fe, "extracting entry " + i.ToString() + " Errorcount " + nErrCount.ToString(), LogLevel.Error);
                            nErrCount++;
                        }
                    } while (nErrCount < 3);

                    // Advances past the marker and data whether the entry was written, rejected or
                    // failed.
                    nOffset += SANITYCHECK.Length + item.Size;
                }
            }
            catch (Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Exception(ex, "Container: Cannot read or open file.", LogLevel.Error);
                // A read or open error ends extraction, but the result still reports whether
                // anything was replaced before it.
                return bExtracted;
            }
            finally
            {
                if (br != null)
                    br.Close();

                // The times are persisted once for the whole batch, and only when something was
                // extracted, also when the extraction stopped early.
                if (nCountExtracted > 0)
                    _modifiedTimes.Save();
            }
            AppBase.AppBase.Singleton.Logging.Log("Container: Extracted  extracted: " + nCountExtracted.ToString() + " / " + nCountTotal.ToString());
            return bExtracted;
        }

        private bool _IsInsideExtractionPath(string sPath)
        {
            // An empty extraction path is taken as the current directory.
            var sBase = Path.GetFullPath(string.IsNullOrEmpty(_extractionPath) ? "." : _extractionPath);
            // The trailing separator stops a sibling such as C:\data\appx\f from matching the base
            // C:\data\app.
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !sBase.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                sBase += Path.DirectorySeparatorChar;
            var sFull = Path.GetFullPath(sPath);
            // The comparison ignores case, so a path that differs only in letter case still counts
            // as inside.
            return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes nValue low byte first into four bytes at nOffset; for example, 0x00000123 becomes
        /// 0x23 0x01 0x00 0x00.
        /// </summary>
        private static void _ConvertToBytes(byte[] vb, int nOffset, int nValue )
        {
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset] = (byte)nValue;
        }


    }

}
