/*
 * Declares a contract whose only member is the read-only flag RetryInfinitely.
 */
using org.fentetix.lorretix.exceptions;

namespace org.fentetix.lorretix.dwm
{
	public interface ISystemWorkItem
	{
		bool RetryInfinitely{
			get;
		}

	}
}
