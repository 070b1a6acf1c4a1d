/*
 * Static facade that forwards logging, user-attribute, session, reporting and screenshot calls
 * from managed code to native functions on NativeMethods. String arguments are copied into
 * unmanaged UTF-16 buffers with Marshal.StringToHGlobalUni, passed as char pointers, and freed
 * after the native call returns. Format overloads build text with String.Format under the current
 * culture, then route through the single-string overloads; for the Info, Warning and Error
 * methods, those double every percent sign first. Exception logging builds a multi-line report
 * under a shared monitor lock and emits each nonblank line as a separate error entry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace System
{
	/// <summary>
	/// Holds only static members; the private constructor keeps it from being instantiated.
	/// </summary>
	public sealed class LogSys
	{
		/// <summary>
		/// Monitor object taken by Lock and released by Unlock; because LogException holds it while
		/// emitting lines, two concurrent LogException calls cannot interleave their lines.
		/// </summary>
		private static object locker = new Object();

		/// <summary>
		/// A null or empty message is dropped without reaching native code.
		/// </summary>
		public static unsafe void LogInfo(String message)
		{
			if (!String.IsNullOrEmpty(message))
			{
				// Each % is doubled before marshalling, so "50% done" is sent as "50%% done"; the
				// buffer must stay allocated until the native call returns.
				IntPtr ptr = Marshal.StringToHGlobalUni(message.Replace("%", "%%"));
				NativeMethods.LogInfo((char*) ptr.ToPointer());
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// The format string is checked before formatting, so a null message never reaches
		/// String.Format; the formatted result is doubled again by the inner call, e.g. ("{0}%", 5)
		/// becomes "5%" and is sent as "5%%".
		/// </summary>
		public static void LogInfo(String message, params Object[] args)
		{
			if (!String.IsNullOrEmpty(message))
			{
				LogInfo(String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
		}

		/// <summary>
		/// Same path as LogInfo, but goes to the native warning entry point.
		/// </summary>
		public static unsafe void LogWarning(String message)
		{
			if (!String.IsNullOrEmpty(message))
			{
				IntPtr ptr = Marshal.StringToHGlobalUni(message.Replace("%", "%%"));
				NativeMethods.LogWarning((char*)ptr.ToPointer());
				Marshal.FreeHGlobal(ptr);
			}
		}

		public static void LogWarning(String message, params Object[] args)
		{
			if (!String.IsNullOrEmpty(message))
			{
				LogWarning(String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
		}

		/// <summary>
		/// Same path as LogInfo, but goes to the native error entry point; LogErrorSequence sends
		/// every exception line through here.
		/// </summary>
		public static unsafe void LogError(String message)
		{
			if (!String.IsNullOrEmpty(message))
			{
				IntPtr ptr = Marshal.StringToHGlobalUni(message.Replace("%", "%%"));
				NativeMethods.LogError((char*) ptr.ToPointer());
				Marshal.FreeHGlobal(ptr);
			}
		}

		public static void LogError(String message, params Object[] args)
		{
			if (!String.IsNullOrEmpty(message))
			{
				LogError(String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
		}

		/// <summary>
		/// No null check here: Marshal.StringToHGlobalUni returns IntPtr.Zero for null, so a null
		/// path reaches native code as a null pointer; percent signs are not doubled.
		/// </summary>
		public static unsafe void LogStoreRegValues(String registryPath, [MarshalAs(UnmanagedType.U1)] bool recursive)
		{
			IntPtr ptr = Marshal.StringToHGlobalUni(registryPath);
			NativeMethods.LogStoreRegValues((char*) ptr.ToPointer(), recursive);
			Marshal.FreeHGlobal(ptr);
		}

		public static void LogStoreRegValuesCfg([MarshalAs(UnmanagedType.U1)] bool recursive)
		{
			NativeMethods.LogStoreRegValuesCfg(recursive);
		}

		/// <summary>
		/// Name must be nonempty, while value and message may be empty but not null; otherwise
		/// false is returned without a native call. A nonzero native int maps to true. Unlike
		/// LogInfo, percent signs are passed unchanged.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtMsgInfo(String name, String value, String message)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value!=null && message!=null )
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				IntPtr iMessage = Marshal.StringToHGlobalUni(message);
				result = NativeMethods.LogUserAttrAtMsgInfo((char*) iName.ToPointer(), (char*) iValue.ToPointer(), (char*) iMessage.ToPointer()) != 0;
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
				Marshal.FreeHGlobal(iMessage);
			}

			return result;
		}

		/// <summary>
		/// The same argument check is repeated before formatting so a null message returns false
		/// instead of String.Format throwing.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool LogUserAttrAtMsgInfo(String name, String value, String message, params Object[] args)
		{
			bool result;


			if( !String.IsNullOrEmpty(name) && value != null && message != null )
			{
				result = LogUserAttrAtMsgInfo(name, value, String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
			else
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Same checks and marshalling as LogUserAttrAtMsgInfo, but goes to the native warning
		/// entry point.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtMsgWarning(String name, String value, String message)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value!=null && message!=null )
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				IntPtr iMessage = Marshal.StringToHGlobalUni(message);
				result = NativeMethods.LogUserAttrAtMsgWarning((char*) iName.ToPointer(), (char*) iValue.ToPointer(), (char*) iMessage.ToPointer()) != 0;
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
				Marshal.FreeHGlobal(iMessage);
			}

			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool LogUserAttrAtMsgWarning(String name, String value, String message, params Object[] args)
		{
			bool result;


			if( !String.IsNullOrEmpty(name) && value != null && message != null )
			{
				result = LogUserAttrAtMsgWarning(name, value, String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
			else
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Same checks and marshalling as LogUserAttrAtMsgInfo, but goes to the native error entry
		/// point.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtMsgError(String name, String value, String message)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value!=null && message!=null )
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				IntPtr iMessage = Marshal.StringToHGlobalUni(message);
				result = NativeMethods.LogUserAttrAtMsgError((char*) iName.ToPointer(), (char*) iValue.ToPointer(), (char*) iMessage.ToPointer()) != 0;
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
				Marshal.FreeHGlobal(iMessage);
			}

			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool LogUserAttrAtMsgError(String name, String value, String message, params Object[] args)
		{
			bool result;

			if( !String.IsNullOrEmpty(name) && value != null && message != null )
			{
				result = LogUserAttrAtMsgError(name, value, String.Format(System.Globalization.CultureInfo.CurrentCulture, message, args));
			}
			else
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Same name and value rules as the message variants, but the native function's bool result
		/// is returned directly rather than compared with zero.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtProcess(String name, String value)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value != null)
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				result = NativeMethods.LogUserAttrAtProcess((char*) iName.ToPointer(), (char*) iValue.ToPointer());
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
			}

			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtThread(String name, String value)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value != null)
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				result = NativeMethods.LogUserAttrAtThread((char*) iName.ToPointer(), (char*) iValue.ToPointer());
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
			}

			return result;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static unsafe bool LogUserAttrAtModule(String name, String value)
		{
			bool result = false;


			if( !String.IsNullOrEmpty(name) && value != null)
			{
				IntPtr iName = Marshal.StringToHGlobalUni(name);
				IntPtr iValue = Marshal.StringToHGlobalUni(value);
				result = NativeMethods.LogUserAttrAtModule((char*) iName.ToPointer(), (char*) iValue.ToPointer());
				Marshal.FreeHGlobal(iName);
				Marshal.FreeHGlobal(iValue);
			}

			return result;
		}

		/// <summary>
		/// A null or empty name is ignored; percent signs are not doubled.
		/// </summary>
		public static unsafe void SetThreadName(String threadName)
		{
			if (!String.IsNullOrEmpty(threadName))
			{
				IntPtr ptr = Marshal.StringToHGlobalUni(threadName);
				NativeMethods.SetThreadName((char*) ptr.ToPointer());
				Marshal.FreeHGlobal(ptr);
			}
		}

		public static void SetThreadName(String threadName, params Object[] args)
		{
			if (!String.IsNullOrEmpty(threadName))
			{
				SetThreadName(String.Format(System.Globalization.CultureInfo.CurrentCulture, threadName, args));
			}
		}

		/// <summary>
		/// A null or empty name is ignored, and the text is passed through without percent
		/// doubling.
		/// </summary>
		public static unsafe void SetSessionName(String sessionName)
		{
			if (!String.IsNullOrEmpty(sessionName))
			{
				IntPtr ptr = Marshal.StringToHGlobalUni(sessionName);
				NativeMethods.SetSessionName((char*) ptr.ToPointer());
				Marshal.FreeHGlobal(ptr);
			}
		}

		public static void SetSessionName(String sessionName, params Object[] args)
		{
			if (!String.IsNullOrEmpty(sessionName))
			{
				SetSessionName(String.Format(System.Globalization.CultureInfo.CurrentCulture, sessionName, args));
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool SetSessionPerThread([MarshalAs(UnmanagedType.U1)] bool value )
		{
			return NativeMethods.SetSessionPerThread(value);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool SetSessionPerModule([MarshalAs(UnmanagedType.U1)] bool value )
		{
			return NativeMethods.SetSessionPerModule(value);
		}

		/// <summary>
		/// Only the option is supplied; the remaining five native arguments are always zero.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool ReportProblem(UInt32 option)
		{
			return NativeMethods.LogSysReportProblem(option, 0, 0, 0, 0, 0);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool ReportProblem( )
		{
			return ReportProblem(0);
		}

		/// <summary>
		/// Shortcut that uses option 0 and passes 1 for both noEmail and noPCInfo.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool ManualReport(UInt32 minutes)
		{
			return ManualReport(0,minutes,1, 1);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool ManualReport(UInt32 option, UInt32 minutes, Int32 noEmail, Int32 noPCInfo)
		{
			return NativeMethods.LogSysManualReport(option, minutes, noEmail, noPCInfo);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool IsCurrentlyLoggingMessages()
		{
			return NativeMethods.IsCurrentlyLoggingMessages();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool WasLoggingInitialisedAtStartup()
		{
			return NativeMethods.WasLoggingInitialisedAtStartup();
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool WillLoggingBeInitialisedAtNextStartup()
		{
			return NativeMethods.WillLoggingBeInitialisedAtNextStartup();
		}

		public static void StartLoggingMessages()
		{
			NativeMethods.StartLoggingMessages();
		}

		public static void StopLoggingMessages()
		{
			NativeMethods.StopLoggingMessages();
		}

		public static void InitialiseAndStartLoggingAtNextClientStartup()
		{
			NativeMethods.InitialiseAndStartLoggingAtNextClientStartup();
		}

		public static void DoNotInitialiseLoggingAtNextClientStartup()
		{
			NativeMethods.DoNotInitialiseLoggingAtNextClientStartup();
		}

		public static void UserSelectedEnableLogging()
		{
			NativeMethods.UserSelectedEnableLogging();
		}

		public static void UserSelectedDisableLogging()
		{
			NativeMethods.UserSelectedDisableLogging();
		}

		/// <summary>
		/// Native capture with mode 0 and no window handle.
		/// </summary>
		public static void TakeScreenshot()
		{
			NativeMethods.TakeScreenshot(0, IntPtr.Zero);
		}

		/// <summary>
		/// Lets native code choose a window; if it returns one, that window is captured in front,
		/// otherwise the capture uses mode 3 with no handle.
		/// </summary>
		public static void TakeSnapshot()
		{
			IntPtr waitingHwnd = NativeMethods.SelectWindowForSnapshot(IntPtr.Zero);

			if (waitingHwnd != IntPtr.Zero)
			{
				// The current foreground window is saved before switching so it can be restored
				// afterwards.
				IntPtr oldForegroundHwnd = NativeMethods.GetForegroundWindow();
				NativeMethods.SetForegroundWindow(waitingHwnd);
				NativeMethods.TakeScreenshot(1, waitingHwnd);
				// Blocks the calling thread for one second while the chosen window stays in front,
				// then focus goes back to the saved window.
				NativeMethods.Sleep(1000);
				NativeMethods.SetForegroundWindow(oldForegroundHwnd);
			}
			else
			{
				NativeMethods.TakeScreenshot(3, IntPtr.Zero);
			}
		}

		public static void LogModules()
		{
			NativeMethods.LogModules();
		}

		/// <summary>
		/// Logs frames 1 up to min(FrameCount, depth) minus one between two marker lines, skipping
		/// frame 0, which is this method. With depth 200 and five frames, frames 1 to 4 give four
		/// lines; a depth of 1 or less logs only the markers.
		/// </summary>
		public static void StackTrace(int depth)
		{
			System.Diagnostics.StackTrace st = null;
			StackFrame frame = null;
			MethodBase method = null;

			String frameOffset = null;
			String frameLine = null;

			ParameterInfo[] parameters = null;
			ParameterInfo parameter = null;
			String parameterStr= null;
			String parameterValue = null;

			LogInfo(">>> Stack trace started >>>");

			// Passing true captures file information; without it, GetFileLineNumber returns 0 and
			// no line number is printed.
			st = new System.Diagnostics.StackTrace(true);
			for(int i = 1; i < Math.Min(st.FrameCount, depth); ++i)
			{
				frame = st.GetFrame(i);
				method = frame.GetMethod();

				parameters = method.GetParameters();
				parameterStr = String.Empty;
				for(int j = 0; j < parameters.Length; ++j)
				{
					parameter = parameters[j];

					// ParameterInfo.ToString yields the declared type and name, such as "Int32
					// count", not the runtime argument value.
					parameterValue = parameter.ToString();

					if(!String.IsNullOrEmpty(parameterStr))
					{
						parameterStr += ", ";
					}

					parameterStr += parameterValue;
				}

				int nativeOffset = frame.GetNativeOffset();
				uint nativeOffsetForWin32Hex = (uint)nativeOffset;
				// The offset part is only appended when the line number and offset are both
				// positive, so in practice it prints as " + 0x1a" for offset 26.
				String nativeOffsetSign = (nativeOffset > 0) ? ("+") : ("-");
				frameOffset = System.String.Format(" {0} 0x{1} bytes", nativeOffsetSign, nativeOffsetForWin32Hex.ToString("x"));

				int lineNumber = frame.GetFileLineNumber();
				frameLine = System.String.Format(" Line {0}", lineNumber);


				LogInfo("{0}!{1}.{2}({3}){4}{5}", method.Module,
						method.DeclaringType.ToString(), method.Name, parameterStr,
						((lineNumber > 0) ? (frameLine) : (String.Empty)),
						((lineNumber > 0 && nativeOffset > 0) ? (frameOffset) : (String.Empty)));
			}

			LogInfo("<<< Stack trace finished <<<");
		}

		/// <summary>
		/// Default depth of 200 frames.
		/// </summary>
		public static void StackTrace( )
		{
			StackTrace(200);
		}

		/// <summary>
		/// Builds a header with an optional "Simulated " prefix and the function name, appends the
		/// exception chain and logs it line by line. The finally block releases the lock even if
		/// formatting or a native call throws.
		/// </summary>
		public static void LogException(String funct, System.Exception exception)
		{
			String strLog = null;

			Lock();
			try
			{
				bool checkIfSimulate = NativeMethods.IsThisExceptionSimulated(true);

				String strSimulate = checkIfSimulate ? "Simulated " : "";
				strLog = String.Format("{0}Exception ocurred:\n", strSimulate);
				strLog += "  Function       : " + funct + "()\n";

				strLog += RecursiveLogException(exception);

				LogErrorSequence(strLog);
			}
			finally
			{
				Unlock();
			}
		}

		/// <summary>
		/// Same as the overload above, but without the Function line.
		/// </summary>
		public static void LogException(System.Exception exception)
		{
			String strLog = null;

			Lock();
			try
			{
				bool checkIfSimulate = NativeMethods.IsThisExceptionSimulated(true);

				String strSimulate = checkIfSimulate ? "Simulated " : "";
				strLog = String.Format("{0}Exception ocurred:\n", strSimulate);

				strLog += RecursiveLogException(exception);

				LogErrorSequence(strLog);
			}
			finally
			{
				Unlock();
			}
		}

		/// <summary>
		/// The first five values must be nonempty, while browser type, version and IP address only
		/// need to be non-null; if any check fails, the call is skipped silently. Each of the eight
		/// buffers is freed after the single native call.
		/// </summary>
		public static unsafe void LogWebLogin(String tsAddress, String userName, String eMail, String accountId, String sessionId,
								String browserType, String browserVersion, String iPAddress)
		{
			if( !String.IsNullOrEmpty(tsAddress) && !String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(eMail) && !String.IsNullOrEmpty(accountId)
				&& !String.IsNullOrEmpty(sessionId) && (browserType != null) && (browserVersion != null) && (iPAddress != null))
			{
				IntPtr ptr1 = Marshal.StringToHGlobalUni(tsAddress);
				IntPtr ptr2 = Marshal.StringToHGlobalUni(userName);
				IntPtr ptr3 = Marshal.StringToHGlobalUni(eMail);
				IntPtr ptr4 = Marshal.StringToHGlobalUni(accountId);
				IntPtr ptr5 = Marshal.StringToHGlobalUni(sessionId);
				IntPtr ptr6 = Marshal.StringToHGlobalUni(browserType);
				IntPtr ptr7 = Marshal.StringToHGlobalUni(browserVersion);
				IntPtr ptr8 = Marshal.StringToHGlobalUni(iPAddress);
				NativeMethods.LogWebLogin((char*) ptr1.ToPointer(), (char*) ptr2.ToPointer(), (char*) ptr3.ToPointer(), (char*) ptr4.ToPointer(), 
							(char*) ptr5.ToPointer(), (char*) ptr6.ToPointer(), (char*) ptr7.ToPointer(), (char*) ptr8.ToPointer());
				Marshal.FreeHGlobal(ptr1);
				Marshal.FreeHGlobal(ptr2);
				Marshal.FreeHGlobal(ptr3);
				Marshal.FreeHGlobal(ptr4);
				Marshal.FreeHGlobal(ptr5);
				Marshal.FreeHGlobal(ptr6);
				Marshal.FreeHGlobal(ptr7);
				Marshal.FreeHGlobal(ptr8);
			}
		}

		/// <summary>
		/// Both values must be nonempty; otherwise nothing is logged.
		/// </summary>
		public static unsafe void LogWebLogout(String userName, String sessionId)
		{
			if( !String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(sessionId))
			{
				IntPtr ptr1 = Marshal.StringToHGlobalUni(userName);
				IntPtr ptr2 = Marshal.StringToHGlobalUni(sessionId);
				NativeMethods.LogWebLogout((char*) ptr1.ToPointer(), (char*) ptr2.ToPointer());
				Marshal.FreeHGlobal(ptr1);
				Marshal.FreeHGlobal(ptr2);
			}
		}

		/// <summary>
		/// The int is reinterpreted as UInt32, so -1 arrives as 4294967295.
		/// </summary>
		public static void LogThrowException(int type)
		{
			NativeMethods.LogThrowException((UInt32)type);
		}

		public static void SetEnableLogging([MarshalAs(UnmanagedType.U1)] bool bvalue)
		{
			NativeMethods.SetEnableLogging(bvalue);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool GetEnableLogging()
		{
			return NativeMethods.GetEnableLogging();
		}

		public static void SwitchLogging([MarshalAs(UnmanagedType.U1)] bool bvalue)
		{
			NativeMethods.SwitchLogging(bvalue);
		}

		/// <summary>
		/// Both flags are marshalled as one-byte booleans.
		/// </summary>
		public static void SetAutostartState([MarshalAs(UnmanagedType.U1)] bool value, [MarshalAs(UnmanagedType.U1)] bool showMessage)
		{
			NativeMethods.SetAutostartState(value, showMessage);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool GetAutostartState()
		{
			return NativeMethods.GetAutostartState();
		}

		private LogSys()
		{
		}

		/// <summary>
		/// Emits four labelled lines per exception, then an "Inner Exception" header and the same
		/// block for each inner exception. An exception with one inner gives 4 + 1 + 4 = 9 lines,
		/// and stack traces can add more lines of their own.
		/// </summary>
		private static String RecursiveLogException(Exception exception)
		{
			String strLog = "";
			strLog += "  message        : " + exception.Message + "\n";
			strLog += "  Source         : " + exception.Source + "\n";
			strLog += "  StackTrace     : " + exception.StackTrace + "\n";
			strLog += "  Target Site    : " + exception.TargetSite + "\n";

			if (exception.InnerException != null)
			{
				strLog += "  Inner Exception: " + "\n";
				strLog += RecursiveLogException(exception.InnerException);
			}

			return strLog;
		}

		private static void LogErrorSequence(String errorSequence)
		{
			// singleline log because we don't want a newline to break the logging sequence

			Char[] lineBreaks = { '\r', '\n' };

			// Carriage returns are removed before splitting, so "a\r\nb" becomes "a\nb" and splits
			// into "a" and "b".
			String[] lines = errorSequence.Replace("\r", "").Split(lineBreaks);

			for(int i = 0; i < lines.Length; ++i)
			{
				String line = lines[i];

				// Whitespace-only pieces are skipped, including the empty piece after the trailing
				// newline.
				if (line.Trim().Length != 0)
				{
					// Each line is routed through LogError, so percent signs in exception text are
					// doubled per line.
					LogError(line);  //each underlying log goes as an error
				}
			}
		}

		/* lock/unlock pair for application synchronization */
		private static void Lock()
		{
			if (locker == null)  {  // When running on ASP.NET, we need this test because client side 
				locker = new Object();  // code may call lock before the service side Constructor is called
			}

			Monitor.Enter(locker);	//Lock object for multiple thread synchronization, held until Unlock
		}

		private static void Unlock()
		{
			// Must run on the thread that called Lock; Monitor.Exit throws
			// SynchronizationLockException if the lock is not held.
			Monitor.Exit(locker);
		}
	}
}
