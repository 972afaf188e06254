/*
 * Exception that carries the NT status to report to Dokan, InternalError unless set.
 */
using System;
using DokanNet;

namespace Meltara.CloudMounter.Mounter
{
	public class OperationException : Exception
	{
		public NtStatus error = DokanResult.InternalError;
		
		public OperationException() : base() {}

	}
}
