/*
 * Wraps a COM enumerator of OPC item attributes and copies each native record it returns into a
 * managed OPCItemAttributes object, freeing the memory the server allocated for it. Next walks a
 * block of fixed-size records. Skip and Reset pass straight through to the COM interface. Dispose
 * releases the COM object, and the finalizer calls it as well.
 */
using System;
using System.Runtime.InteropServices;
using Zaldalor.OPC.Common;
using Zaldalor.OPC.Interface;

namespace Zaldalor.OPC.Data
{
	/// <summary>
	/// A wrapper around a IEnumOPCItemAttributes.
	/// </summary>
	public class OpcEnumItemAttributes
	{
		private IEnumOPCItemAttributes ifEnum=null;

		internal OpcEnumItemAttributes(IEnumOPCItemAttributes ifEnump)
		{
			ifEnum=ifEnump;
		}

		/// <summary>
		/// Dispose on destruction.
		/// </summary>
		~OpcEnumItemAttributes()
		{
			Dispose();
		}
		/// <summary>
		/// Dispose on request.
		/// </summary>
		public void Dispose()
		{
			// The null check lets Dispose run more than once, so the finalizer after an explicit
			// Dispose does not release the COM object a second time.
			if (ifEnum!=null) {
				Marshal.ReleaseComObject(ifEnum); 
				ifEnum=null;
			}
		}

		public void Next(int enumcountmax,out OPCItemAttributes[] attributes) 
		{
			attributes=null;
			IntPtr posPtr,posElemPtr;
			int pceltFetched=0;
			int i=0;
			int ioff;

			ifEnum.Next(enumcountmax,out posPtr,out pceltFetched);
			int pos=(int)posPtr;
			// Returns with attributes still null when the server gave no buffer, fetched nothing,
			// or reported more records than were asked for.
			if(pos == 0 || pceltFetched <= 0 || pceltFetched > enumcountmax ) return;
		
			attributes = new OPCItemAttributes[pceltFetched];

			for(i=0;i<pceltFetched;i++)
			{
				// Each record is 56 bytes, so record 2 starts at byte 112, and every field is read
				// at a fixed offset from there.
				ioff=56*i;

				attributes[i]=new OPCItemAttributes();

				//szAccessPath
				posElemPtr=(IntPtr)Marshal.ReadInt32((IntPtr)(pos+ioff));
				attributes[i].AccessPath=Marshal.PtrToStringUni(posElemPtr);
				// The server allocated each string, so it is freed right after being copied.
				Marshal.FreeCoTaskMem(posElemPtr);

				//szItemID
				posElemPtr=(IntPtr)Marshal.ReadInt32((IntPtr)(pos+ioff+4));
				attributes[i].ItemID=Marshal.PtrToStringUni(posElemPtr);
				Marshal.FreeCoTaskMem(posElemPtr);

				//bActive
				attributes[i].Active=Marshal.ReadInt32((IntPtr)(pos+ioff+8))!=0;

				//hClient
				attributes[i].HandleClient=Marshal.ReadInt32((IntPtr)(pos+ioff+12));

				//hServer
				attributes[i].HandleServer=Marshal.ReadInt32((IntPtr)(pos+ioff+16));

				//dwAccessRights
				attributes[i].AccessRights=(OPCACCESSRIGHTS)Marshal.ReadInt32((IntPtr)(pos+ioff+20));

				//vtRequestedDataType
				attributes[i].RequestedDataType=(VarEnum)Marshal.ReadInt16((IntPtr)(pos+ioff+32));

				//vtCanonicalDataType
				attributes[i].CanonicalDataType=(VarEnum)Marshal.ReadInt16((IntPtr)(pos+ioff+34));

				//dwEUType
				attributes[i].EUType=(OPCEUTYPE)Marshal.ReadInt32((IntPtr)(pos+ioff+36));

				//vtEUInfo
				attributes[i].EUInfo=Marshal.GetObjectForNativeVariant((IntPtr)(pos+ioff+40));
				// Clears the native variant once it has been converted, releasing whatever it
				// held.
				DummyVariant.VariantClear((IntPtr)(pos+ioff+40));

				//pBlob 
				IntPtr p=(IntPtr)Marshal.ReadInt32((IntPtr)(pos+ioff+28));
				if(p!=IntPtr.Zero)
				{
					//dwBlobSize
					int l=Marshal.ReadInt32((IntPtr)(pos+ioff+24));
					if(l>0)
					{
						attributes[i].Blob=new byte[l];
						Marshal.Copy(p,attributes[i].Blob,0,l);
					}
					// The blob is freed even when its size is zero or negative; in that case Blob
					// is left unset.
					Marshal.FreeCoTaskMem(p);
				}
			} //i
			// The outer buffer is freed last, after every pointer stored in it has been read.
			Marshal.FreeCoTaskMem(posPtr);
		}

		public void Skip(int celt)
		{
			ifEnum.Skip(celt);
		}

		public void Reset()
		{
			ifEnum.Reset();
		}
	}
}
