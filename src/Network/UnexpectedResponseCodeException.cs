/*
 * Exception that carries a message and an integer response code, exposed read-only through Code.
 */
namespace Prireria.JiveTalk.Network
{
	public class UnexpectedResponseCodeException: System.Exception
	{
		private int _code;

		public int Code
		{
			get { return _code; }
		}

		public UnexpectedResponseCodeException(int code, string msg) : base(msg)
		{
			_code = code;
		}
	}
}
