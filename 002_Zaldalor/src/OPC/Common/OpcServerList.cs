/*
 * Asks the OPC server-list COM object on a given host for the classes registered under a component
 * category, and returns their CLSID, ProgID and name. ListAll creates that object by CLSID and
 * gets a GUID enumerator from EnumClassesOfCategories. It reads the GUIDs into unmanaged memory
 * with one Next call and resolves each through GetClassDetails. The finally block frees the buffer
 * and calls Dispose to release both COM objects, so each ListAll call creates its own.
 */
using System;
using System.Runtime.InteropServices;

using Zaldalor.OPC;

namespace Zaldalor.OPC.Common
{
	/// <summary>
	/// 지정된 호스트 내에 등록된 OPC서버들을 찾는다.
	/// </summary>
	[ComVisible(true)]
	public class OpcServerList
	{
		private object opcListObj;
		private object enumObj;
		private IOPCServerList ifList;
		private IEnumGUID ifEnum;

		public OpcServerList()
		{
			opcListObj = null;
			ifList = null;
			enumObj = null;
			ifEnum = null;
		}

		public void ListAllData20(string remoteServerName, out OpcServers[] serverslist)
		{
			ListAll(new Guid("63D5F432-CFE4-11d1-B2C8-0060083BA1FB"), remoteServerName, out serverslist);
		}

		public void ListAll(Guid catid, string remoteServerName, out OpcServers[] serverslist)
		{
			// serverslist stays null when no server is found, so callers must check for null.
			serverslist = null;

			Guid CLSID_OpcServerList = new Guid("13486D51-4821-11D2-A494-3CB306C10000");
			Type OpcServerListType;
			try
			{
				// Passing true makes GetTypeFromCLSID throw on failure; Assert.Fail turns any
				// error here into an AssertException carrying the original exception text.
				OpcServerListType = Type.GetTypeFromCLSID(CLSID_OpcServerList, remoteServerName, true);
				opcListObj = Activator.CreateInstance(OpcServerListType);
			}
			catch (Exception ex)
			{
				Zaldalor.Utils.Assert.Fail("OpcEnum CreateInstance fail, {0}", ex);
			}

			ifList = (IOPCServerList)opcListObj;
			if (ifList == null)
			{
				/* E_ABORT */
				Marshal.ThrowExceptionForHR(unchecked((int)0x80004004));
			}

			// Asks for classes that implement one category, catid, with zero required categories.
			ifList.EnumClassesOfCategories(1, ref catid, 0, ref catid, out enumObj);
			if (enumObj == null)
			{
				/* E_ABORT */
				Marshal.ThrowExceptionForHR(unchecked((int)0x80004004));
			}

			ifEnum = (IEnumGUID)enumObj;
			if (ifEnum == null)
			{
				/* E_ABORT */
				Marshal.ThrowExceptionForHR(unchecked((int)0x80004004));
			}

			int nmblocks = 300; //최대300개의 서버만 찾음
			// Room for 300 GUIDs of 16 bytes each, 4800 bytes; with a single Next call, servers
			// beyond 300 are not returned.
			IntPtr iptrSrvData = Marshal.AllocCoTaskMem(nmblocks * 16);
			try
			{
				int resfetch = 0;
				ifEnum.Next(nmblocks, iptrSrvData, out resfetch);

				if (resfetch < 1)
				{
					return;
				}

				serverslist = new OpcServers[resfetch];
				byte[] eachsrvdata = new byte[16];
				long bptr = iptrSrvData.ToInt64();
				for (int z = 0; z < resfetch; z++)
				{
					serverslist[z] = new OpcServers();

					Marshal.Copy(new IntPtr(bptr), eachsrvdata, 0, 16);
					serverslist[z].ClsID = new Guid(eachsrvdata);

					ifList.GetClassDetails(ref serverslist[z].ClsID, out serverslist[z].ProgID, out serverslist[z].ServerName);
					bptr = bptr + 16;
				}
			}
			finally
			{
				Marshal.FreeCoTaskMem(iptrSrvData);
				Dispose();
			}
		}

		public void Dispose()
		{
			// Release COM objects
			ifEnum = null;
			if (enumObj != null)
			{
				Marshal.ReleaseComObject(enumObj);
				enumObj = null;
			}

			ifList = null;
			if (opcListObj != null)
			{
				Marshal.ReleaseComObject(opcListObj);
				opcListObj = null;
			}
		}
	}
}
