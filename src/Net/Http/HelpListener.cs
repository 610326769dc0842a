/*
 * Callback contract that hands back an invoker object and untyped data.
 */
namespace XDM.Net.Http
{
	public interface HelpListener
	{
		void HelpComplete(object invoker, object data);
	}
}
