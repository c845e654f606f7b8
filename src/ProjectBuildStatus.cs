/*
 * Collects per-build status values for a project run and reduces them to one console exit code.
 * Callers set the count fields and Add each build's values. Warnings, Exceptions and GetErrorCount
 * sum over every added entry on each read, and GetErrorCode checks those sums in a fixed priority
 * order.
 */
using System.Collections.Generic;

namespace Console.CatapultCompiler
{
	public class ProjectBuildStatus
	{
		private List<BuildStatusValues> mBuilds = new List<BuildStatusValues>();

		public int Warnings
		{
			get
			{
				int w = 0;
				
				foreach (BuildStatusValues bs in mBuilds)
					w += bs.Warnings;
				return w;
			}
		}
		public int Exceptions
		{
			get
			{
				int w = 0;
				
				foreach (BuildStatusValues bs in mBuilds)
					w += bs.Exceptions;
				return w;
			}
		}
		public int BuildCount;
		public int FailedBuildCount;
		public int TargetsCount;
		
		public int PublishAttempts;
		public int PublishCount;
		
		public ProjectBuildStatus(int targetCount)
		{
			TargetsCount = targetCount;
		}
		
		public void Add(BuildStatusValues other)
		{
			mBuilds.Add(other);
		}
		
		/// <summary>
		/// The first matching check wins. For example, BuildCount 3 with TargetsCount 4 returns 1
		/// even when warnings exist, and 0 comes back only when every check passes.
		/// </summary>
		public int GetErrorCode()
		{
			if (BuildCount != TargetsCount)
				return CatapultCompilerConsoleReturnCodes.BuildTargetFailed;
		
			if (PublishAttempts != PublishCount)
				return CatapultCompilerConsoleReturnCodes.PublishTargetFailed;
		
			if (Exceptions > 0)
				return CatapultCompilerConsoleReturnCodes.CompilerReportedErrors;
		
			if (GetErrorCount(10002) > 0
					|| GetErrorCount(10087) > 0
					|| GetErrorCount(10088) > 0
					|| GetErrorCount(10089) > 0
					|| GetErrorCount(10090) > 0)
				return CatapultCompilerConsoleReturnCodes.FailedImportFiles;
		
			if (GetErrorCount(10000) > 0)
				return CatapultCompilerConsoleReturnCodes.FailedFileLoad;
		
			if (GetErrorCount(10001) > 0)
				return CatapultCompilerConsoleReturnCodes.MissingLinkedFile;
		
			if (Warnings > 0)
				return CatapultCompilerConsoleReturnCodes.CompletedWithWarnings;
		
			return 0;
		}
		
		/// <summary>
		/// A build whose ErrorCount has no entry for errorID adds nothing, so an ID no build
		/// reported gives 0.
		/// </summary>
		public int GetErrorCount(int errorID)
		{
			int cnt = 0;
			
			foreach (BuildStatusValues bs in mBuilds)
			{
				int i = 0;
				if (bs.ErrorCount.TryGetValue(errorID, out i))
					cnt += i;
			}
			return cnt;
		}
	}
}
