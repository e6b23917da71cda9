/*
 * Defines the exceptions used to report deployment failures. DeploymentException is the base type,
 * and its four subclasses name how a failure is to be treated: retryable, warning, fatal or
 * optional. Each constructor only passes its message and inner exception to the base.
 */
using System;

namespace org.fentetix.lorretix.aum.dm
{
	public class DeploymentException : ApplicationException
	{
		public DeploymentException(string message, Exception innerEx) : base(message, innerEx)
		{
			;
		}
	}

	public class RetryableDeploymentException : DeploymentException
	{
		public RetryableDeploymentException(string message, Exception innerEx) : base(message, innerEx)
		{
			;
		}
	}

	public class WarningDeploymentException : DeploymentException
	{
		public WarningDeploymentException(string message, Exception innerEx) : base(message, innerEx)
		{
			;
		}
	}

	public class FatalDeploymentException : DeploymentException
	{
		public FatalDeploymentException(string message, Exception innerEx) : base(message, innerEx)
		{
			;
		}		
	}

	public class OptionalDeploymentException : DeploymentException
	{
		public OptionalDeploymentException(string message, Exception innerEx) : base(message, innerEx)
		{
			;
		}
	}

	/// <summary>
	/// Derives from ApplicationException, not DeploymentException, so a catch of
	/// DeploymentException does not stop it and it passes on to the callers above.
	/// </summary>
	public class RebootingNowException : ApplicationException
	{
		public RebootingNowException(string message) : base(message)
		{
			;
		}
	}
}
