/*
 * Declares three exception types, each with the usual empty, message and message-plus-inner
 * constructors that pass their arguments straight to Exception.
 */
using System;

namespace ElneVo
{
	public class StandbyScreenException : Exception
	{
		public StandbyScreenException() {}
		public StandbyScreenException(string message) : base(message) {}
		public StandbyScreenException(string message, Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// This type and the next derive directly from Exception, not from StandbyScreenException, so a
	/// catch for StandbyScreenException will not catch them.
	/// </summary>
	public class StandbyScreenNotAvailableException : Exception
	{
		public StandbyScreenNotAvailableException() { }
		public StandbyScreenNotAvailableException(string message) : base(message) { }
		public StandbyScreenNotAvailableException(string message, Exception inner) : base(message, inner) { }
	}

	public class StandbyScreenIncompatibleVersionException : Exception
	{
		public StandbyScreenIncompatibleVersionException() { }
		public StandbyScreenIncompatibleVersionException(string message) : base(message) { }
		public StandbyScreenIncompatibleVersionException(string message, Exception inner) : base(message, inner) { }
	}

}
