/*
 * Runs one fixed external program with arguments from the caller and returns its captured output;
 * the program's file name comes from a resource string. A nonzero exit code is only logged as a
 * warning, together with the arguments and the output. An exception captured in the run result is
 * rethrown after that logging. The helpers cast untyped objects to their real types, so passing
 * the wrong type fails with InvalidCastException.
 */
using System;

namespace ProcessCommands
{
	using Calmedor.Common;

	internal static class CommandRunner
	{
		/// <summary>
		/// Set once in the static constructor, after both initialization steps have run.
		/// </summary>
		private static readonly Logger Log;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string RunAndCollectOutput(object arguments)
		{
			// The arguments must be a string or null, because RunProcess casts them to string.
			ProcessRunOutput result = (ProcessRunOutput)RunProcess(ResolveString(8370), arguments);

			if (GetExitCode(result) != 0)
			{
				LogWarning(Log, ResolveString(8384),
					new object[] { GetExitCode(result), arguments, GetOutput(result) });
			}

			// This check comes after the exit-code check. A run that ends with exit code 1 and an
			// exception logs the warning and then throws. With exit code 0 and no exception, the
			// output is returned unchanged.
			if (GetException(result) != null)
			{
				throw (Exception)GetException(result);
			}

			return (string)GetOutput(result);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static CommandRunner()
		{
			InitializeCore();
			InitializeRuntime();

			Log = new Logger(ResolveString(8468), ResolveString(98));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static string ResolveString(int id)
		{
			return ResourceHost.ResourceStrings.GetString(id);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object RunProcess(object fileName, object arguments)
		{
			return ProcessUtils.Run((string)fileName, (string)arguments);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int GetExitCode(object output)
		{
			return ((ProcessRunOutput)output).ExitCode;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetOutput(object output)
		{
			return ((ProcessRunOutput)output).Output;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void LogWarning(object logger, object format, object args)
		{
			((Logger)logger).Warn((string)format, (object[])args);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetException(object output)
		{
			return ((ProcessRunOutput)output).Exception;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeCore()
		{
			BootstrapHost.Bootstrapper.Initialize();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeRuntime()
		{
			Bootstrap.BootstrapRunner.Run();
		}
	}
}
