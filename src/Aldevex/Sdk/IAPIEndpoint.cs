/*
 * Supplies the service, update and queue addresses an Api is built with.
 */
namespace Aldevex.Sdk {
	public interface IAPIEndpoint {
		string BaseUrl { get; }

		string UpdateUrl { get; }

		string QueueUrl { get; }
	}
}
