/*
 * Static helpers for the application: hex hashing, reading and writing Windows registry values,
 * copying and moving whole registry keys, appending exceptions to an error log, and background zip
 * extraction and creation with progress. Other helpers hash and list files, copy directories and
 * compute an exponential moving average. Background work runs on the thread pool, and callbacks
 * are posted back through an AsyncOperation made on the caller's thread. Registry copies, the
 * directory copy done on move, and the zip and move work all report failures through LogError or a
 * callback instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Icon = System.Drawing.Icon;
using ImageSource = System.Windows.Media.ImageSource;
using System.IO;
using System.Windows.Resources;
using System.ComponentModel;
using System.Threading;
using System.Windows;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Diagnostics;

namespace CalmeFen
{
	public static class Utilities
	{
		/// <summary>
		/// Extension method that wraps the icon's native handle into a WPF BitmapSource;
		/// Int32Rect.Empty takes the whole image.
		/// </summary>
		public static ImageSource IconToImageSource(this System.Drawing.Icon icon)
		{
			ImageSource imageSource = Imaging.CreateBitmapSourceFromHIcon(
				icon.Handle,
				Int32Rect.Empty,
				BitmapSizeOptions.FromEmptyOptions());
			return imageSource;
		}

		/// <summary>
		/// Only hex-encodes the given bytes in lowercase, two characters per byte, without hashing
		/// them; for example {0x0A, 0xFF} gives "0aff".
		/// </summary>
		public static String MD5Hash(Byte[] data)
		{
			StringBuilder stringBuilder = new StringBuilder();

			for (int i = 0; i < data.Length; i++)
			{
				stringBuilder.Append(data[i].ToString("x2"));
			}

			return stringBuilder.ToString();
		}

		public static String MD5Hash(String input)
		{
			// Hashes the UTF-8 bytes of input with MD5, then hex-encodes the 16-byte digest into
			// 32 lowercase characters.
			return MD5Hash(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(input)));
		}

		#region Registry

		/// <summary>
		/// Serializes writers in LogError across threads.
		/// </summary>
		private static Object ms_errorLogLock = new Object();

		/// <summary>
		/// Splits a path into a root key and a subkey at the first backslash, so
		/// "HKLM\Software\Foo" gives Registry.LocalMachine and "Software\Foo". Only the
		/// HKEY_LOCAL_MACHINE/HKLM and HKEY_CURRENT_USER/HKCU prefixes are recognised; any other
		/// prefix leaves both fields null.
		/// </summary>
		private class RegistryKeyPath
		{
			public RegistryKeyPath(String path)
			{
				if (path.StartsWith("HKEY_LOCAL_MACHINE") || path.StartsWith("HKLM"))
				{
					rootKey = Registry.LocalMachine;
					key = path.Substring(path.IndexOf('\\') + 1);
				}
				else if (path.StartsWith("HKEY_CURRENT_USER") || path.StartsWith("HKCU"))
				{
					rootKey = Registry.CurrentUser;
					key = path.Substring(path.IndexOf('\\') + 1);
				}
			}

			public RegistryKey rootKey;
			public String key;
		}

		public static Boolean RegKeyExists(String key)
		{
			RegistryKeyPath path = new RegistryKeyPath(key);

			// OpenSubKey returns null when the key does not exist, which is the false case.
			RegistryKey regKey = path.rootKey.OpenSubKey(path.key);

			if (regKey == null)
				return false;

			regKey.Close();

			return true;
		}

		public static Boolean RegValueExists(String key, String valueName)
		{
			// Registry.GetValue needs the full root name such as HKEY_CURRENT_USER, unlike
			// RegistryKeyPath, which also accepts HKCU.
			return (Registry.GetValue(key, valueName, null) != null);
		}

		public static void WriteRegDWord(String key, String valueName, Int32 value)
		{
			Registry.SetValue(key, valueName, value, RegistryValueKind.DWord);
		}

		public static void WriteRegDWord(String key, String valueName, Boolean value)
		{
			WriteRegDWord(key, valueName, value ? 1 : 0);
		}

		public static void WriteRegString(String key, String valueName, String value)
		{
			Registry.SetValue(key, valueName, value, RegistryValueKind.String);
		}

		/// <summary>
		/// Registry.GetValue returns null when the key is missing and defaultValue when only the
		/// value is missing; either way a null falls through to defaultValue.
		/// </summary>
		public static Int32? ReadRegDWord(String key, String valueName, Int32? defaultValue = null)
		{
			var value = Registry.GetValue(key, valueName, defaultValue);

			if (value != null)
				return Convert.ToInt32(value);

			return defaultValue;
		}

		public static Boolean? ReadRegDWordAsBool(String key, String valueName, Boolean? defaultValue = null)
		{
			var value = Registry.GetValue(key, valueName, defaultValue);

			// Only a stored 1 reads as true; 0, 2 or any other number reads as false.
			if (value != null)
				return Convert.ToInt32(value) == 1;

			return defaultValue;
		}

		public static String ReadRegString(String key, String valueName, String defaultValue = null)
		{
			return Registry.GetValue(key, valueName, defaultValue) as String;
		}

		public static Version ReadRegStringAsVersion(String key, String valueName, Version defaultValue = null)
		{
			String versionString = ReadRegString(key, valueName);

			if (versionString != null)
			{
				Version value = null;

				Version.TryParse(versionString, out value);

				return value;
			}

			return defaultValue;
		}

		/// <summary>
		/// Opens the source read-only and creates or opens the destination before copying
		/// recursively. When bMove is set, the source tree is deleted only after a complete copy.
		/// Any exception is logged, and false is returned.
		/// </summary>
		public static Boolean CopyRegistryKey(String sourceKey, String destKey, Boolean bMove = false)
		{
			try
			{
				RegistryKeyPath sPath = new RegistryKeyPath(sourceKey);
				RegistryKeyPath dPath = new RegistryKeyPath(destKey);

				RegistryKey sKey = sPath.rootKey.OpenSubKey(sPath.key);

				if (sKey == null)
					return false;

				RegistryKey dKey = dPath.rootKey.CreateSubKey(dPath.key);

				if (dKey == null)
				{
					sKey.Close();
					return false;
				}

				Boolean bSuccess = CopyRegistryKey(sKey, dKey);

				dKey.Close();
				sKey.Close();

				if (bMove)
				{
					if (bSuccess)
						bSuccess = DeleteRegistryKey(sourceKey);
				}

				return bSuccess;
			}
			catch (Exception e)
			{
				LogError(e);
			}

			return false;
		}

		/// <summary>
		/// Copies every value with its original RegistryValueKind, then recurses into each subkey.
		/// It stops at the first subkey that fails.
		/// </summary>
		private static Boolean CopyRegistryKey(RegistryKey source, RegistryKey destination)
		{
			try
			{
				foreach (String valueName in source.GetValueNames())
				{
					Object value = source.GetValue(valueName);
					RegistryValueKind kind = source.GetValueKind(valueName);

					destination.SetValue(valueName, value, kind);
				}

				foreach (String subkey in source.GetSubKeyNames())
				{
					RegistryKey sKey = source.OpenSubKey(subkey);
					RegistryKey dKey = destination.CreateSubKey(subkey);

					Boolean bCopied = CopyRegistryKey(sKey, dKey);

					dKey.Close();
					sKey.Close();

					// an incomplete copy must not let a move delete the source
					if (!bCopied)
						return false;
				}

				return true;
			}
			catch (Exception e)
			{
				LogError(e);
			}

			return false;
		}

		public static Boolean DeleteRegistryKey(String key)
		{
			try
			{
				RegistryKeyPath path = new RegistryKeyPath(key);

				// DeleteSubKeyTree removes the key together with all of its subkeys.
				path.rootKey.DeleteSubKeyTree(path.key);

				return true;
			}
			catch (Exception e)
			{
				LogError(e);
			}

			return false;
		}

		#endregion Registry

		#region Errors

		/// <summary>
		/// Appends to calmefen_errors.log, a relative path, so the file lands in the current
		/// working directory.
		/// </summary>
		public static void LogError(Exception e)
		{
			lock (ms_errorLogLock)
			{
				using (StreamWriter writer = File.AppendText("calmefen_errors.log"))
				{
					DateTime now = DateTime.Now;

					writer.WriteLine("");
					writer.WriteLine("");
					writer.WriteLine("--------------------------------------------------");
					// The parts are not zero-padded, so 9:05:03 is written as "9:5:3".
					writer.WriteLine(String.Format("{0}/{1}/{2} {3}:{4}:{5}",
						now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
					writer.WriteLine("Application version: " + App.Version + App.FileName);
					writer.WriteLine("--------------------------------------------------");
					writer.WriteLine("");
					writer.WriteLine("An unexpected exception of type " + e.GetType() + " occured.");
					writer.WriteLine("    Message: " + e.Message);

					// When there is an inner exception, only the inner exception's stack trace is
					// written, not the outer one.
					if (e.InnerException != null)
					{
						writer.WriteLine("    Inner Exception (" + e.InnerException.GetType() + ") " + e.InnerException.Message);
						writer.WriteLine("    Stack Trace;");
						writer.Write(e.InnerException.StackTrace + Environment.NewLine);
					}
					else
					{
						writer.WriteLine("    Stack Trace;");
						writer.Write(e.StackTrace + Environment.NewLine);
					}
				}
			}
		}

		#endregion Errors

		#region Zip Files

		/// <summary>
		/// Resolves an entry to a full path and rejects any path that falls outside
		/// outputDirectory, for example an entry named "..\x.txt".
		/// </summary>
		private static String GetExtractPath(String outputDirectory, String entryName)
		{
			String basePath = Path.GetFullPath(outputDirectory);

			// The trailing separator stops "C:\out" from matching a sibling such as
			// "C:\outside\file".
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				basePath += Path.DirectorySeparatorChar;

			String fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));

			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Zip archive contains an entry outside of the output directory: " + entryName);

			return fullPath;
		}

		public delegate void ExtractZipCompleted(
			String zipfile,
			String outputDirectory,
			Boolean bSuccess,
			String error,
			Object userState);
		public delegate void ExtractZipProgressCallback(
			String zipfile,
			Int32 nCurrentFile,
			String strCurrentFile,
			Int64 nCurrentfileBytes,
			Int64 nCurrentfileTotalBytes,
			Int32 nTotalFiles,
			Int64 nExtractedBytes,
			Int64 nTotalBytes,
			Object userState);
		/// <summary>
		/// Extracts on a thread-pool thread, either every file entry or only those named in files.
		/// The first pass counts files and bytes for progress. The second pass writes each file
		/// through GetExtractPath. Progress and the single completion call are posted back to the
		/// caller's thread.
		/// </summary>
		public static void ExtractZip(String zipfile, String outputDirectory, List<String> files,
			ExtractZipCompleted completedCallback,
			ExtractZipProgressCallback progressCallback = null,
			Object userState = null)
		{
			AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);

			ThreadPool.QueueUserWorkItem(delegate(Object o)
			{
				ZipFile archive = null;
				String error = null;

				try
				{
					Int32 fileindex = 0;
					archive = new ZipFile(File.OpenRead(zipfile));
					archive.IsStreamOwner = true;

                    // Passing true tests the entry data as well as the headers, so a damaged
                    // archive fails before anything is written.
                    if (!archive.TestArchive(true))
                    {
                        archive.Close();

                        throw new Exception("Zip archive appears to be corrupted");
                    }

					// get the progress totals
					Int32 nFiles = 0;
					Int64 nTotalBytes = 0;
					Int64 nExtractedBytes = 0;

					foreach (ZipEntry entry in archive)
					{
						if (!entry.IsFile)
							continue;

						if (files != null)
						{
							if (!files.Contains(entry.Name))
								continue;
						}

						++nFiles;
						nTotalBytes += entry.Size;
					}

					if (files != null)
					{
						// A missing name or a name listed twice in files makes the counts differ
						// and fails the whole extraction.
						if (files.Count != nFiles)
							throw new Exception("One or more of the expected files were not found in this archive");
					}

					ProgressHandler argHandler = null;
					String fname = null;
					Int64 nlast = 0;

					if (progressCallback != null)
					{
						// args.Processed is cumulative per file, so only the change since the last
						// report is added. For example, reports of 1000 and then 3000 for one file
						// add 1000 and then 2000, and nlast resets when the name changes.
						argHandler = delegate(Object sender, ProgressEventArgs args)
						{
							if (fname != args.Name)
							{
								fname = args.Name;
								nlast = 0;
							}

							nExtractedBytes += args.Processed - nlast;
							nlast = args.Processed;

							asyncOp.Post(delegate(Object s) { progressCallback(zipfile, fileindex, args.Name,
								args.Processed, args.Target, nFiles, nExtractedBytes, nTotalBytes, userState); }, null);
						};
					}

					// uncompress each file
					Directory.CreateDirectory(outputDirectory);

					foreach (ZipEntry entry in archive)
					{
						if (!entry.IsFile)
							continue;

						if (files != null)
						{
							if (!files.Contains(entry.Name))
								continue;
						}

						// send the output to the right path
						String outputPath = GetExtractPath(outputDirectory, entry.Name);

						Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

						using (FileStream file = File.Create(outputPath))
						{
							// uncompress this file
							if (argHandler != null)
								StreamUtils.Copy(archive.GetInputStream(entry), file, new Byte[4048], argHandler, TimeSpan.FromSeconds(1), null, entry.Name);
							else
								StreamUtils.Copy(archive.GetInputStream(entry), file, new Byte[4048]);
						}

						++fileindex;
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				finally
				{
					if (archive != null)
						archive.Close();
				}

				// Runs on success and on failure; a null error means success.
				asyncOp.PostOperationCompleted(delegate (Object b) { completedCallback(zipfile, outputDirectory, error == null, error, userState); }, null);
			});
		}

		public delegate void CreateZipCompleted(
			String zipfile,
			Boolean bSuccess,
			String error,
			Object userState);
		public delegate void CreateZipProgressCallback(
			String zipfile,
			Int32 nCurrentFile, Int32 nFiles,
			String strCurrentFile,
			Int64 nCurrentfileBytes,
			Int64 nCurrentfileTotalBytes,
			Object userState);
		/// <summary>
		/// Writes the listed files, which are taken relative to sourceDirectory, into a new zip at
		/// the highest compression on a thread-pool thread. Progress and a single completion call
		/// are posted to the caller's thread.
		/// </summary>
		public static void CreateZip(String zipfile, String sourceDirectory, List<String> files,
			CreateZipCompleted completedCallback,
			CreateZipProgressCallback progressCallback = null,
			Object userState = null)
		{
			AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);

			ThreadPool.QueueUserWorkItem(delegate(Object o)
			{
				ZipOutputStream archive = null;
				String error = null;
				Int32 nFileIndex = 0;

				try
				{
					// FileMode.CreateNew makes an existing zipfile an error, which reaches
					// completedCallback instead of replacing the file.
					archive = new ZipOutputStream(File.Open(zipfile, FileMode.CreateNew));

					archive.IsStreamOwner = true;
					archive.SetLevel(9);		// the highest compression

					ProgressHandler argHandler = null;

					if (progressCallback != null)
					{
						argHandler = delegate(Object sender, ProgressEventArgs args)
						{
							asyncOp.Post(delegate(Object s)
							{
								progressCallback(zipfile, nFileIndex, files.Count, args.Name, args.Processed, args.Target, userState);
							}, null);
						};
					}

					Byte[] buf = new Byte[4096];	// 4k

					foreach (String file in files)
					{
						// Plain concatenation, so each name must carry its own leading separator,
						// as the names returned by GetFilesList do.
						String src = sourceDirectory + file;

						FileInfo fileInfo = new FileInfo(src);

						// CleanName turns the relative path into zip entry form, for example
						// removing the leading separator.
						ZipEntry entry = new ZipEntry(ZipEntry.CleanName(file));
						entry.DateTime = fileInfo.LastWriteTime;
						entry.Size = fileInfo.Length;

						archive.PutNextEntry(entry);

						using (FileStream stream = File.OpenRead(src))
						{
							if (argHandler != null)
								StreamUtils.Copy(stream, archive, buf, argHandler, TimeSpan.FromSeconds(1), null, file);
							else
								StreamUtils.Copy(stream, archive, buf);
						}

						++nFileIndex;
					}

					archive.CloseEntry();
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				finally
				{
					if (archive != null)
						archive.Close();
				}

				asyncOp.PostOperationCompleted(delegate(Object b) { completedCallback(zipfile, error == null, error, userState); }, null);
			});
		}

		#endregion Zip Files

		/// <summary>
		/// Returns the SHA-256 hash as 64 uppercase hex characters, or null when the file cannot be
		/// opened or read.
		/// </summary>
		public static String ChecksumFile(String file)
		{
			try
			{
				FileStream f = File.OpenRead(file);

				if (f == null || !f.CanRead)
					return null;

				SHA256 sha256 = SHA256.Create();

				byte[] hash = sha256.ComputeHash(f);

				f.Close();

				String s = "";

				for (int i = 0; i < hash.Length; ++i)
				{
					s += String.Format("{0:X2}", hash[i]);
				}

				return s;
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// Recursively lists files with rootdirectory's prefix cut off; for root "C:\game",
		/// "C:\game\data\a.txt" becomes "\data\a.txt".
		/// </summary>
		public static List<String> GetFilesList(String directory, String rootdirectory = null)
		{
			if (rootdirectory == null)
				rootdirectory = directory;

			List<String> returnList = new List<String>();

			String[] files = Directory.GetFiles(directory);

			foreach (String it in files)
			{
				returnList.Add(it.Substring(rootdirectory.Length));
			}

			String[] dirs = Directory.GetDirectories(directory);

			foreach (String it in dirs)
			{
				returnList.AddRange(GetFilesList(it, rootdirectory));
			}

			return returnList;
		}

		/// <summary>
		/// Without bMerge the destination is removed first; with it, existing files are overwritten
		/// and extra files are kept.
		/// </summary>
		public static void CopyDirectory(String source, String destination, Boolean bMerge, Boolean bMove)
		{
			if (Directory.Exists(destination) && (bMerge == false))
				Directory.Delete(destination, true);

			Directory.CreateDirectory(destination);

			String[] files = Directory.GetFiles(source);

			foreach (String file in files)
			{
				File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
			}

			String[] dirs = Directory.GetDirectories(source);

			foreach (String dir in dirs)
			{
				DirectoryInfo dInfo = new DirectoryInfo(dir);

				String dirName = dInfo.Name;

				Directory.CreateDirectory(Path.Combine(destination, dirName));

				// Passes false for bMove so that only the top-level call deletes the source, once
				// and recursively.
				CopyDirectory(Path.Combine(source, dirName), Path.Combine(destination, dirName), bMerge, false);
			}

			try
			{
				if (bMove)
					Directory.Delete(source, true);
			}
			catch (Exception e)
			{
				// A failed source delete after a successful copy is logged, not thrown.
				Utilities.LogError(new Exception("Successfully copied directory to new location but failed to delete source directory...", e));
			}
		}

		public delegate void MoveDirectoryComplete(Exception error);
		/// <summary>
		/// Runs CopyDirectory on a thread-pool thread and calls callback once on the caller's
		/// thread, with the exception or null.
		/// </summary>
		public static void CopyDirectoryAsync(String source, String destination, Boolean bMerge, Boolean bMove, MoveDirectoryComplete callback)
		{
			AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);

			ThreadPool.QueueUserWorkItem(delegate(Object o)
			{
				try
				{
					CopyDirectory(source, destination, bMerge, bMove);
				}
				catch (Exception e)
				{
					asyncOp.PostOperationCompleted(delegate(Object o2) { callback(e); }, null);
					return;
				}

				asyncOp.PostOperationCompleted(delegate(Object o2) { callback(null); }, null);
			});
		}

		/// <summary>
		/// Weights the new value by smoothingFactor; for example, new 100, last 50 and factor 0.1
		/// give 10 + 45 = 55.
		/// </summary>
		public static Double ExponentialMovingAverageStep(Double newValue, Double lastValue, Single smoothingFactor = 0.1f)
		{
			return (smoothingFactor * newValue) + ((1.0f - smoothingFactor) * lastValue);
		}
	}
}
