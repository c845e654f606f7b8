namespace Console.CatapultCompiler
{
	/// <summary>
	/// This class can be used for scripting the CatapultCompiler.
	/// These are the error codes the compiler will return in its ExitCode
	/// </summary>
	public static class CatapultCompilerConsoleReturnCodes
	{
		#region Console Compiler Reserved Arguments
		/// <summary>
		/// One of your targets failed to build
		/// </summary>
		public const int BuildTargetFailed = 1;
		
		/// <summary>
		/// One of your targets failed to publish
		/// </summary>
		public const int PublishTargetFailed = 2;
		
		/// <summary>
		/// Finished with Warnings
		/// </summary>
		public const int CompletedWithWarnings = 3;
		
		/// <summary>
		/// Some Targets sent out errors from their build
		/// </summary>
		public const int CompilerReportedErrors = 4;
		
		/// <summary>
		/// Files could not be imported
		/// </summary>
		public const int FailedImportFiles = 5;
		
		/// <summary>
		/// A file could not be loaded
		/// </summary>
		public const int FailedFileLoad = 6;
		
		/// <summary>
		/// A Linked File is missing
		/// </summary>
		public const int MissingLinkedFile = 7;
        /// <summary>
        /// Codes from 2000 up report a missing project, batch file or target rather than a build
        /// result, so they sit apart from the small build codes above.
        /// </summary>
        public const int ProjectFileDoesNotExist = 2006;
        public const int BatchFileDoesNotExist = 2007;
        public const int TargetNotFound = 2010;
		#endregion
		#region Export Project Errors
		/// <summary>
		/// Export project errors use the 3000 range so a script can tell them from build and lookup
		/// failures by range alone.
		/// </summary>
		public const int MissingExportProjectFiles = 3001;
		public const int ExportProjectFileOptionsError = 3002;
		public const int ExportProjectFailed = 3003;
		
		/// <summary>
		/// Each code from 3004 to 3012 names one export setting that is unset or unusable, so the
		/// exit code alone points to the setting to fix.
		/// </summary>
		public const int ExportProjectDestinationNameNotSet = 3004;
		public const int ExportProjectDestinationPathNotSet = 3005;
		public const int ExportProjectTemplateNameNotSet = 3006;
		public const int ExportProjectTemplateFolderNotSet = 3007;
		public const int ExportProjectTargetPathNotSet = 3008;
		public const int ExportProjectTargetPathNotFound = 3009;
		public const int ExportProjectConditionalExpressionNotSet = 3010;
		public const int ExportProjectFileTagExpressionNotSet = 3011;
		public const int ExportProjectManualSelectionNoFiles = 3012;
		#endregion
	}
}
