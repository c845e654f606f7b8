/*
 * Outcomes of publishing a target: None by default, Success, or one of three failures.
 */
using System;

namespace Console.CatapultCompiler
{
	public enum PublishTargetStatus
	{
		None,
		Success,
		FailNoDestinations,
		FailNoOutput,
		Fail
	}
}
