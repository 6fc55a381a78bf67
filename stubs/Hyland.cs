// Stand-in for the document server's error type (Hyland.Public.IServiceError and its class in
// Hyland.Types), as the server stand-in in OnBaseAPI/ reports it.
namespace Hyland.Public
{
	public interface IServiceError
	{
		string Message { get; }
	}
}

namespace Hyland.Types
{
	public class ServiceError : Hyland.Public.IServiceError
	{
		public ServiceError(string message)
		{
			Message = message;
		}

		public string Message { get; private set; }
	}
}
