/*
 * Binds cdecl, ANSI entry points of a native library that start the agent, send one RFS file,
 * force a poll and refresh the library. The callers pass StringBuilders, sized 256 or 1024, as
 * output buffers and treat a return of 0 as success. A comparer orders FileInfo objects by
 * creation time, oldest first, for the maintenance sort.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace RFS_Service
{
	public class RFSCommon
	{
		[DllImport("RFSCommon.dll", CallingConvention = CallingConvention.Cdecl,
			CharSet=CharSet.Ansi, EntryPoint="StartAgent")]
		public static extern uint StartAgent(StringBuilder szMessage);

		[DllImport("RFSCommon.dll", CallingConvention = CallingConvention.Cdecl,
			CharSet=CharSet.Ansi, EntryPoint="SendRFS")]
		public static extern uint SendRFS(string szRFSPath, int iRetry, int iRetryPeriod, bool bDelete, StringBuilder szRFSNumber, StringBuilder szMessage);

		[DllImport("RFSCommon.dll", CallingConvention = CallingConvention.Cdecl,
			CharSet=CharSet.Ansi, EntryPoint="ForcePoll")]
		public static extern uint ForcePoll(string szPollRate, string szPollDuration, StringBuilder szMessage);

		[DllImport("RFSCommon.dll", CallingConvention = CallingConvention.Cdecl,
			CharSet=CharSet.Ansi, EntryPoint="RefreshRFSCommon")]
		public static extern void RefreshRFSCommon();
	}

	public class FileDateComparer : System.Collections.IComparer
	{
		int
		System.Collections.IComparer.Compare( Object x, Object y )
		{
			int iResult;

			try
			{
				System.IO.FileInfo f1 = (System.IO.FileInfo) x;
				System.IO.FileInfo f2 = (System.IO.FileInfo) y;
				iResult = f1.CreationTime.CompareTo(f2.CreationTime);
			}
			catch
			{
				// Arguments that are not FileInfo objects compare as equal instead of throwing, so
				// the sort still completes.
				iResult = 0;
			}

			return iResult;
		}
	}
}
