// Stands in for the production addresses of DefaultAPIEndpoint: the gallery service stand-in
// (stubs/GalleryService) and Azurite's queue on this machine. Compiled by the tests and the example.
namespace Aldevex.Sdk {
	/// <summary>
	/// Azurite's development key is fixed, so the queue's Add-only signature is a constant too.
	/// </summary>
	public class LocalAPIEndpoint : IAPIEndpoint {
		public string BaseUrl => "http://127.0.0.1:5080/";

		public string UpdateUrl => "http://127.0.0.1:5080/details.json";

		public string QueueUrl => "http://127.0.0.1:10001/devstoreaccount1/statsc1/messages?sv=2018-03-28&sig=DTqA8KM7kOdKWJ5TGvPtjnTNaY7l1SPVofYqW6%2B0tsw%3D&st=2018-12-04T15%3A53%3A43Z&se=2118-12-04T15%3A53%3A43Z&sp=a";
	}
}
