/*
 * Exception type with the four usual constructors, thrown by CmdLine.Parse for unknown, repeated
 * or unbound arguments.
 */
using System;
using System.Runtime.Serialization;

namespace Mimerex
{
	public class CmdLineException : Exception
	{
		public CmdLineException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			
		}

		public CmdLineException(string message, Exception innerException) : base(message, innerException)
		{
			
		}

		public CmdLineException(string message) : base(message)
		{
			
		}

		public CmdLineException()
		{
			
		}
	}
}
