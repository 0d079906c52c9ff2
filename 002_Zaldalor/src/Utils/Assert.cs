/*
 * Guard helpers that throw AssertException with a formatted message whenever a condition fails, so
 * a call such as Assert.Fail never returns normally.
 */
using System;

namespace Zaldalor.Utils
{
	/// <summary>
	/// Test Assertion Uitl
	/// </summary>
	[Serializable]
	public static class Assert
	{
		#region public
		private static void ReadableError(string format, params object[] args)
		{
			// Without arguments the message is used as written, so braces in it cannot make
			// string.Format throw.
			if (args.Length.Equals(0))
			{
				throw new AssertException(format);
			}
			throw new AssertException(string.Format(format, args));
		}

		public static void AreEqual(object objA, object objB, string format, params object[] args)
		{
			// objA.Equals is called directly, so a null objA throws NullReferenceException rather
			// than AssertException.
			IsTrue(objA.Equals(objB), format, args);
		}

		public static void AreNotEqual(object objA, object objB, string format, params object[] args)
		{
			IsFalse(objA.Equals(objB), format, args);
		}

		public static void NotNull(object obj, string format, params object[] args)
		{
			if (obj == null)
			{	
				ReadableError(format, args);
			}
		}

		public static void IsNull(object obj, string format, params object[] args)
		{
			if (obj != null)
			{
				ReadableError(format, args);
			}
		}

		public static void IsFalse(bool expression, string format, params object[] args)
		{
			if (expression)
			{
				ReadableError(format, args);
			}
		}

		public static void IsTrue(bool expression, string format, params object[] args)
		{
			if (!expression)
			{
				ReadableError(format, args);
			}
		}

		public static void Fail(string format, params object[] args)
		{
			ReadableError(format, args);
		}
		#endregion
	}
}
