/*
 * Exposes the logical drive names and looks up one property of a named drive, chosen by the
 * integer codes below.
 */
using System;
using System.IO;

#pragma warning disable 0162

namespace nbasic
{
	public static class Drives
	{
		public const int DriveType = 0;
		public const int IsReady = 1;
		public const int TotalFreeSpace = 2;
		public const int TotalSize = 3;
		public const int VolumeLabel = 4;
		
		public static string[] Get()
		{
			return Environment.GetLogicalDrives();
		}

		public static object GetDriveInfo(string drive, int code)
		{
			// Matches di.Name exactly, so drive must use the form GetDrives reports, such as C:\.
			// Returns the empty string when nothing matches or when code is not one of the five
			// constants.
			DriveInfo[] dis = DriveInfo.GetDrives();
			object ret = "";

			foreach (var di in dis) {
				if (di.Name == drive) {
					switch (code) {
						case DriveType:
							ret = di.DriveType.ToString();
							break;

						case IsReady:
							ret = di.IsReady;
							break;

						case TotalFreeSpace:
							ret = di.TotalFreeSpace;
							break;

						case TotalSize:
							ret = di.TotalSize;
							break;

						case VolumeLabel:
							ret = di.VolumeLabel;
							break;
					}

					return ret;				
				}
			}
			
			return ret;
		}
	}
}
