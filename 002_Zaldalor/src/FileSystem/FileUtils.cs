/*
 * Thin wrappers over System.IO for listing, deleting and path work. The listing methods return an
 * empty array when the folder is missing, where Directory would throw. DeleteFileIfExist treats a
 * missing file as success, and a failed delete is written to the shared logger and returned as
 * false. IsFileLocked tests a file by trying to open it exclusively.
 */
using System;
using System.IO;
using Zaldalor.Logging;
using Zaldalor.Utils;

namespace Zaldalor.FileSystem
{
	public static class FileUtils
	{
		static Logger logger = Logger.GetLogger();
		
		public static string [] GetFiles( string folder, string pattern, bool includeSubFolder)
		{
			var existFolder = Directory.Exists(folder);
			if (!existFolder)
			{
				return new string[]{};
			}

			// includeSubFolder picks AllDirectories, so every nested file matching pattern is
			// returned, not only those at the top level.
			var opt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			return Directory.GetFiles( folder, pattern, opt );
		}
		
		public static FileInfo [] GetFileInfos( String folder, String pattern, Boolean includeSubFolder)
		{
			Boolean existFolder = Directory.Exists(folder);
			if (!existFolder)
			{
				return new FileInfo[]{};
			}

			DirectoryInfo di = new DirectoryInfo( folder );
			var opt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			return di.GetFiles( pattern, opt );
		}
		
		public static bool DeleteFileIfExist( string path )
		{
			if ( !File.Exists( path ) )
				return true;
			
			try
			{
				File.Delete(path);
			}
			catch (Exception e)
			{
				// Any delete error, such as a file held open elsewhere or denied access, is logged
				// and turned into false rather than thrown.
				logger.E(e);
				return false;
			}
			
			return true;
		}
		
		public static string ChangeExtension( string path, string extension )
		{
			return Path.ChangeExtension( path, extension );
		}
		
		public static string GetFolderName( String path ) { return Path.GetDirectoryName( path ); }
		
		public static String [] GetFolders( String rootFolder, Boolean includeSubFolder )
		{
			Boolean existFolder = Directory.Exists(rootFolder);
			if (!existFolder)
			{
				return new String[]{};
			}

			var opt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			// The "*" pattern returns every subfolder name.
			return Directory.GetDirectories( rootFolder, "*", opt );
		}
		
		/// <summary>
		/// If exist skip
		/// </summary>
		/// <param name="path"></param>
		/// <param name="isFile"></param>
		public static void CreateFolder( string path, bool isFile )
		{
			string folder = isFile ? GetFolderName( path ) : path;
			// Path.GetDirectoryName gives an empty string for a bare file name such as "a.txt", so
			// in that case nothing is created.
			if ( folder.Length < 1 )return;
			if ( Directory.Exists( folder ) )return;
			Directory.CreateDirectory( folder );
		}
		
		public static string GetExtension( string path ) { return Path.GetExtension( path ); }
		public static String GetFileName( string path ) { return Path.GetFileName( path ); }

		public static String GetFileNameWithoutExtension(string path) { return Path.GetFileNameWithoutExtension( path );}
		
		public static String GetFullPath( string path ) { return Path.GetFullPath( path ); }
		public static String GetPathRoot( string path ) { return Path.GetPathRoot( path ); }
		
		public static String GetRandomFileName() { return Path.GetRandomFileName(); }
		/// <summary>
		/// Path.GetTempFileName also creates an empty file on disk under the returned name.
		/// </summary>
		public static String GetTempFileName() { return Path.GetTempFileName(); }
		public static String GetTempPath() { return PathUtils.TempPath; }
		
		/// <summary>
		/// Is the path a folder, or a file.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static Boolean IsFolder( String path )
		{
			// File.GetAttributes throws for a path that does not exist, so this only answers for
			// existing entries.
			return ( File.GetAttributes( path ) & FileAttributes.Directory ) == FileAttributes.Directory;
		}

		
		public static bool IsFileLocked( FileInfo file )
		{
			Assert.IsTrue(file.Exists, "IsFileLocked File Not Found '{0}'", file.FullName);
			
			FileStream stream = null;
			try
			{
				// FileShare.None makes the open fail with IOException while any other handle is
				// open on the file.
				stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				// Closing the probe handle keeps the check itself from leaving the file locked.
				if (stream != null)
					stream.Close();
			}
			
			//file is not locked
			return false;
		}

		public static FileStream OpenRead( string path, int bufsize )
		{
			// FileShare.ReadWrite lets the file be read while another process still has it open
			// for writing.
			return new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufsize );
		}
	}
}
