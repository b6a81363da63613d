using System;
using System.Windows;
using System.Windows.Controls;

namespace JalvaLio
{
	/// <summary>
	/// Represents a generic Standby screen exception.
	/// </summary>
	public class StandbyScreenException : System.Exception
	{
		/// <summary>
		/// Default exception constructor
		/// </summary>
		public StandbyScreenException()
			: base()
		{
		}
		
		/// <summary>
		/// Exception constructor with attached exception message.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public StandbyScreenException(string message)
			: base(message)
		{
		}
			
		/// <summary>
		/// Exception constructor with attached message and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="inner">Inner exception.</param>
		public StandbyScreenException(string message, System.Exception inner)
			: base(message, inner)
		{
		}
	}
	
	/// <summary>
	/// Exception that is raised when an attempt is made to access Standby screen feature on a platform where such functionality is not available
	/// </summary>
	public class StandbyScreenNotAvailableException : System.Exception
	{
		
		/// <summary>
		/// Default exception constructor
		/// </summary>
		public StandbyScreenNotAvailableException()
			: base()
		{
		}
		
		/// <summary>
		/// Exception constructor with attached exception message.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public StandbyScreenNotAvailableException(string message)
			: base(message)
		{
		}
			
		/// <summary>
		/// Exception constructor with attached message and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="inner">Inner exception.</param>
		public StandbyScreenNotAvailableException(string message, System.Exception inner)
			: base(message, inner)
		{
		}
		
	}
	
	/// <summary>
	/// Exception that is raised when an incompatible version of Standby screen controller component is attempted to use
	/// </summary>
	public class StandbyScreenIncompatibleVersionException : System.Exception
	{
		
		/// <summary>
		/// Default exception constructor
		/// </summary>
		public StandbyScreenIncompatibleVersionException()
			: base()
		{
		}
		
		/// <summary>
		/// Exception constructor with attached exception message.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public StandbyScreenIncompatibleVersionException(string message)
			: base(message)
		{
		}
			
		/// <summary>
		/// Exception constructor with attached message and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="inner">Inner exception.</param>
		public StandbyScreenIncompatibleVersionException(string message, System.Exception inner)
			: base(message, inner)
		{
		}
		
	}	
}
