/*
 * Builds error text for TCP failures. A SocketException, direct or as the inner exception, gives
 * the endpoint, error code and socket error name. An IOException gives the endpoint and message,
 * and anything else returns its message alone.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Zaldalor.TCP {
	public class TcpUtils {
		public static string GetTcpErrMsg(Exception e) {
			return GetTcpErrMsg(null, e);
		}
		
		public static string GetTcpErrMsg(EndPoint ep, Exception e) {
			// A null endpoint prints as Unk EndPoint.
			var eps = (ep != null) ? ep.ToString() : "Unk EndPoint";
			if (e is SocketException) {
				return MakeWsaeMsg(eps, e as SocketException);
			} else if (e.InnerException != null && e.InnerException is SocketException) {
				return MakeWsaeMsg(eps, e.InnerException as SocketException);
			} else if (e is System.IO.IOException) {
				return string.Format("TCP ERROR ({0}) IOException/{1}",
				                     eps, e.Message);
			} else {
				return e.Message;
			}
		}
		
		static string MakeWsaeMsg(string ep, SocketException ex) {
			// For example, SocketErrorCode ConnectionRefused appears as WSAE_CONNECTIONREFUSED.
			return string.Format("TCP ERROR ({0}) ({1}) WSAE_{2}/{3}",
				ep, ex.ErrorCode, ex.SocketErrorCode.ToString().ToUpper(), ex.Message);
		}
	}
}
