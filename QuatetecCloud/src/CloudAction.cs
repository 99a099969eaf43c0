/*
 * Defines the request objects that AsyncCloudAccess.ExecuteActionAsync dispatches on by runtime
 * class, and the result objects that the service hands back. Each action carries its inputs as
 * public fields, an ActionType tag set by its constructor, and an outcome slot. SetResult stores
 * the result on success, while Error and Cancelled are copied in on failure. Each subclass exposes
 * a typed Result view that casts the shared _result with "as", so a missing or mismatched result
 * reads as null instead of throwing. ToString overrides build the log line written before each
 * action runs, and ResultString turns the outcome into UI text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Describes one requested operation plus its outcome. The outcome is filled in by
    /// AsyncCloudAccess.ExecuteActionAsync.
    /// </summary>
    public abstract class CloudAction
    {
        /// <summary>
        /// Values follow declaration order, so Authorizing is 0. Type.ToString prints the member
        /// name, which appears in log lines such as "GetList done (12 ms)".
        /// </summary>
        public enum ActionType
        {
            Authorizing,
            GetList,
            CreateFile,
            UpdateFile,
            DownloadFile,
            RenameFile,
            MoveFile,
            DeleteFile,
            CreateFolder,
            RenameFolder,
            MoveFolder,
            DeleteFolder
        }

        /// <summary>
        /// ExecuteActionAsync dispatches on the runtime class with "is" checks, not on this tag, so
        /// the tag and the class must be kept in step by each constructor.
        /// </summary>
        public ActionType Type;
        protected CloudActionResult _result;
        /// <summary>
        /// ExecuteActionAsync calls this only on the success path. A failed or cancelled run leaves
        /// _result null and sets Error or Cancelled instead.
        /// </summary>
        public void SetResult(CloudActionResult result) { _result = result; }
        public CloudActionResult GetResult() { return _result; }
        /// <summary>
        /// Also set by CloudActionCompletedEventArgs when it is built from args that carry an
        /// error.
        /// </summary>
        public Exception Error { get; set; }
        public bool Cancelled { get; set; }

        public CloudAction(ActionType type)
        {
            Type = type;
        }


        /// <summary>
        /// Priority is error, then cancelled, then result. "incomplete" means no result was ever
        /// set.
        /// </summary>
        public virtual string ResultString() // String showing the result of this action for the UI
        {
            // Exception.ToString includes the exception type and stack trace, not only the
            // message.
            if (Error != null) return Error.ToString();
            if (Cancelled) return "Cancelled";
            // Reached for actions never run, actions skipped as unauthorized, and actions whose
            // service call returned null.
            if (_result == null) return "incomplete";
            return _result.ToString();
        }
    }


    /// <summary>
    /// The base for actions that target an existing item by its ID.
    /// </summary>
    public abstract class ItemCloudAction : CloudAction
    {
        public string ID;

        /// <summary>
        /// Leaves ID null. Every subclass in this file uses the other constructor.
        /// </summary>
        public ItemCloudAction(ActionType type) : base(type)
        {
        }
        public ItemCloudAction(string sID, ActionType type) : base(type)
        {
            ID = sID;
        }
    }

    public class CloudActionResult
    {
        /// <summary>
        /// Carries no data and does not override ToString, so ResultString shows the type's full
        /// name for a bare instance.
        /// </summary>
        public CloudActionResult() { }
    }
    public class FileCloudActionResult:CloudActionResult
    {
        public CloudFile File { get; protected set; }

        public FileCloudActionResult(CloudFile file)
        {
            File = file;
        }

        public override string ToString()
        {
            return LogHelper.ToStr(File);
        }
    }
    public class FolderCloudActionResult : CloudActionResult
    {
        public CloudFolder Folder { get; protected set; }

        public FolderCloudActionResult(CloudFolder folder)
        {
            Folder = folder;
        }

        public override string ToString()
        {
            return LogHelper.ToStr(Folder);
        }
    }

    // -------------------------------------------------------------------------

    public class GetListCloudAction : CloudAction
    {
        /// <summary>
        /// ForceCloudFolderAsync passes null here for its first level and, after that, the ID of
        /// each folder it has just resolved.
        /// </summary>
        public string ParentID;
        /// <summary>
        /// Null when no result was set, for example after a failed or cancelled run, or when the
        /// service returned a different subtype.
        /// </summary>
        public GetListCloudActionResult Result => _result as GetListCloudActionResult;

        public GetListCloudAction() : base(ActionType.GetList) { }
        public GetListCloudAction(string sParentID) : base(ActionType.GetList)
        {
            ParentID = sParentID;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ParentID) + ")";
        }
    }

    public class GetListCloudActionResult : CloudActionResult
    {
        public List<CloudFile> Files { get; protected set; }
        public List<CloudFolder> Folders { get; protected set; }

        /// <summary>
        /// Both lists start empty, so a fresh result prints "0 folders, 0 files" and its Folders
        /// can be iterated by _FindFolderByName at once.
        /// </summary>
        public GetListCloudActionResult()
        {
            Files = new List<CloudFile>();
            Folders = new List<CloudFolder>();
        }

        public override string ToString()
        {
            return Folders.Count + " folders, " + Files.Count + " files";
        }
    }

    // -------------------------------------------------------------------------

    public class CreateFileCloudAction : CloudAction
    {
        /// <summary>
        /// There is no ID field. The target is given by Name and ParentID, and ExecuteActionAsync
        /// passes all four fields to the service's CreateFileAsync.
        /// </summary>
        public string LocalFilePath;
        public string Name;
        public string ParentID;
        public DateTime Modified;
        public FileCloudActionResult Result => _result as FileCloudActionResult;

        public CreateFileCloudAction(string sLocalFilePath, string sName, string sParentID, DateTime tModified) : base(ActionType.CreateFile)
        {
            LocalFilePath = sLocalFilePath;
            Name = sName;
            ParentID = sParentID;
            Modified = tModified;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(Name) + "," + LogHelper.ToStr(ParentID) + ", " + LogHelper.ToStr(LocalFilePath) + ", " + LogHelper.ToStr(Modified) + ")";
        }
    }

    public class UpdateFileCloudAction : ItemCloudAction
    {
        public string LocalFilePath;
        public DateTime Modified;
        public FileCloudActionResult Result => _result as FileCloudActionResult;

        /// <summary>
        /// The argument order differs from the base: the local path comes first, then the ID, which
        /// goes to ItemCloudAction.
        /// </summary>
        public UpdateFileCloudAction(string sLocalFilePath, string sID, DateTime tModified) : base(sID, ActionType.UpdateFile)
        {
            LocalFilePath = sLocalFilePath;
            Modified = tModified;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(LocalFilePath) + ", " + LogHelper.ToStr(Modified) + ")";
        }
    }

    public class DownloadFileCloudAction : ItemCloudAction
    {
        public string LocalFilePath;
        public DownloadFileCloudActionResult Result => _result as DownloadFileCloudActionResult;

        public DownloadFileCloudAction(string sID, string sLocalFilePath) : base(sID, ActionType.DownloadFile)
        {
            LocalFilePath = sLocalFilePath;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(LocalFilePath) + ")";
        }
    }

    /// <summary>
    /// There is no ToString override, so ResultString shows the type name here, not the ID.
    /// </summary>
    public class DownloadFileCloudActionResult : CloudActionResult
    {
        public string ID { get; protected set; }
        public DownloadFileCloudActionResult(string id) { ID = id; }
    }

    public class RenameFileCloudAction : ItemCloudAction
    {
        public string NewName;
        public FileCloudActionResult Result => _result as FileCloudActionResult;

        /// <summary>
        /// ExecuteActionAsync sends a rename to MoveFileAsync with a null new parent ID, whereas
        /// MoveFileCloudAction passes its NewParentID.
        /// </summary>
        public RenameFileCloudAction(string sID, string sNewName) : base(sID, ActionType.RenameFile)
        {
            NewName = sNewName;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(NewName) + ")";
        }
    }

    public class MoveFileCloudAction : ItemCloudAction
    {
        public string NewName;
        public string NewParentID;
        public FileCloudActionResult Result => _result as FileCloudActionResult;

        public MoveFileCloudAction(string sID, string sNewName, string sNewParentID) : base(sID, ActionType.MoveFile)
        {
            NewName = sNewName;
            NewParentID = sNewParentID;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(NewName) + ", " + LogHelper.ToStr(NewParentID) + ")";
        }
    }

    public class DeleteFileCloudAction : ItemCloudAction
    {
        /// <summary>
        /// Deletes carry only the base result type.
        /// </summary>
        public CloudActionResult Result => _result;

        public DeleteFileCloudAction(string sID) : base(sID, ActionType.DeleteFile) { }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ")";
        }
    }

    // -------------------------------------------------------------------------

    public class CreateFolderCloudAction : CloudAction
    {
        public string Name;
        public string ParentID;
        public FolderCloudActionResult Result => _result as FolderCloudActionResult;

        /// <summary>
        /// ParentID may be null. ExecuteActionAsync then passes the service's RootFolderAlias in
        /// its place.
        /// </summary>
        public CreateFolderCloudAction(string sName, string sParentID) : base(ActionType.CreateFolder)
        {
            Name = sName;
            ParentID = sParentID;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(Name) + ", " + LogHelper.ToStr(ParentID) + ")";
        }
    }

    public class RenameFolderCloudAction : ItemCloudAction
    {
        public string NewName;
        public FolderCloudActionResult Result => _result as FolderCloudActionResult;

        /// <summary>
        /// As with files, ExecuteActionAsync sends this to MoveFolderAsync with a null new parent
        /// ID.
        /// </summary>
        public RenameFolderCloudAction(string sID, string sNewName) : base(sID, ActionType.RenameFolder)
        {
            NewName = sNewName;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(NewName) + ")";
        }
    }

    public class MoveFolderCloudAction : ItemCloudAction
    {
        public string NewName;
        public string NewParentID;
        public FolderCloudActionResult Result => _result as FolderCloudActionResult;

        public MoveFolderCloudAction(string sID, string sNewName, string sNewParentID) : base(sID, ActionType.MoveFolder)
        {
            NewName = sNewName;
            NewParentID = sNewParentID;
        }

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ", " + LogHelper.ToStr(NewName) + ", " + LogHelper.ToStr(NewParentID) + ")";
        }
    }

    public class DeleteFolderCloudAction : ItemCloudAction
    {
        public DeleteFolderCloudAction(string sID) : base(sID, ActionType.DeleteFolder) { }
        /// <summary>
        /// Like DeleteFileCloudAction.Result, this returns the base result without a cast.
        /// </summary>
        public CloudActionResult Result => _result;

        public override string ToString()
        {
            return Type + " (" + LogHelper.ToStr(ID) + ")";
        }
    }

    // -------------------------------------------------------------------------

    public class ConnectCloudAction : CloudAction
    {
        private string _cloudname;
        private ICloudServiceAuthUI _authUI;
        // Authorization action carrying the authentication UI interface
        public ConnectCloudActionResult Result => _result as ConnectCloudActionResult;
        public string CloudName => _cloudname;
        public ICloudServiceAuthUI AuthUI => _authUI;

        /// <summary>
        /// ExecuteActionAsync has no branch for this type. When authorized and no service error is
        /// pending, it stores a null result, so ResultString reports "incomplete".
        /// </summary>
        public ConnectCloudAction(string cloudname, ICloudServiceAuthUI authUI) : base(ActionType.Authorizing)
        {
            _cloudname = cloudname;
            _authUI = authUI;
        }

        public override string ToString()
        {
            // Only the type name is logged. The cloud name and the auth UI object are left out of
            // the log line.
            return Type.ToString();
        }
    }

    public class ConnectCloudActionResult : CloudActionResult
    {
        public ConnectCloudActionResult() { }
        /// <summary>
        /// Fixed text, since this result carries no data.
        /// </summary>
        public override string ToString() { return "Connected"; }
    }
}
