/*
 * Callback that receives the integer id of an exited process.
 */
namespace XDM.Net.Interceptor
{
	public interface ProcessExitListener
	{
		void ProcessExited(int pid);
	}
}
