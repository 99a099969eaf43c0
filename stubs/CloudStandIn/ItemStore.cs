// Part of CloudStandIn, the stand-in cloud server for tests (see Program.cs): one service's tree of files on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
	/// <summary>Paths are '/'-separated and relative to the tree's folder; "" is the top folder. Ids stay
	/// when an item is moved or renamed. Modified times are the files' own.</summary>
	class ItemStore
	{
		readonly string _root, _idPrefix;
		readonly Dictionary<string, string> _paths; // id -> path, kept on disk by the server

		public ItemStore(string root, Dictionary<string, string> paths, string idPrefix)
		{
			_root = root;
			_paths = paths;
			_idPrefix = idPrefix;
			Directory.CreateDirectory(root);
		}

		public string Full(string path) { return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar)); }
		public bool IsFolder(string path) { return Directory.Exists(Full(path)); }
		public bool Exists(string path) { return IsFolder(path) || File.Exists(Full(path)); }
		public long Size(string path) { return new FileInfo(Full(path)).Length; }
		public DateTime Modified(string path) { return IsFolder(path) ? Directory.GetLastWriteTimeUtc(Full(path)) : File.GetLastWriteTimeUtc(Full(path)); }
		public static string ParentOf(string path) { return path.Substring(0, Math.Max(path.LastIndexOf('/'), 0)); }
		public static string NameOf(string path) { return path.Substring(path.LastIndexOf('/') + 1); }

		/// <summary>Joins a folder path and a name; a name that would leave its folder is refused.</summary>
		public static string Join(string folder, string name)
		{
			if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
				throw new HttpError(400, new JObject { ["error"] = "invalid name: " + name });
			return folder == "" ? name : folder + "/" + name;
		}

		/// <summary>The item's id; an item seen for the first time gets a new one.</summary>
		public string IdOf(string path)
		{
			string id = _paths.FirstOrDefault(entry => entry.Value == path).Key;
			if (id == null)
				_paths[id = _idPrefix + Server.NewToken()] = path;
			return id;
		}

		/// <summary>The path of an id, or null when the id is unknown or its item is gone.</summary>
		public string PathOf(string id)
		{
			string path;
			return id != null && _paths.TryGetValue(id, out path) && Exists(path) ? path : null;
		}

		public List<string> Children(string folder)
		{
			return Directory.EnumerateFileSystemEntries(Full(folder)).Select(f => Join(folder, Path.GetFileName(f))).OrderBy(p => p, StringComparer.Ordinal).ToList();
		}

		public void CreateFolder(string path)
		{
			Directory.CreateDirectory(Full(path));
		}

		/// <summary>Writes a file, making its folders as needed, and sets its modified time if one is given.</summary>
		public void Write(string path, byte[] data, DateTime? modified)
		{
			Directory.CreateDirectory(Full(ParentOf(path)));
			File.WriteAllBytes(Full(path), data);
			if (modified != null)
				File.SetLastWriteTimeUtc(Full(path), modified.Value);
		}

		public void Move(string from, string to)
		{
			if (from == "" || _IsWithin(to, from))
				throw new HttpError(400, new JObject { ["error"] = "cannot move a folder into itself" });
			if (IsFolder(from))
				Directory.Move(Full(from), Full(to));
			else
				File.Move(Full(from), Full(to));
			foreach (string id in _paths.Keys.Where(id => _IsWithin(_paths[id], from)).ToList())
				_paths[id] = to + _paths[id].Substring(from.Length);
		}

		public void Delete(string path)
		{
			if (path == "")
				throw new HttpError(400, new JObject { ["error"] = "cannot delete the top folder" });
			if (IsFolder(path))
				Directory.Delete(Full(path), true);
			else
				File.Delete(Full(path));
			foreach (string id in _paths.Keys.Where(id => _IsWithin(_paths[id], path)).ToList())
				_paths.Remove(id);
		}

		static bool _IsWithin(string path, string folder)
		{
			return path == folder || path.StartsWith(folder + "/", StringComparison.Ordinal);
		}
	}
}
