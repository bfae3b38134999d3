/*
 * Supplies fixed addresses as constant properties: the API base, the update library folder and its
 * details file, and a message queue whose query string carries its access grant.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;

namespace Aldevex.Sdk {
	public class DefaultAPIEndpoint : IAPIEndpoint {
		public string BaseUrl => "https://api.gallery-service.example/";

		public string UpdateBaseUrl => "https://media.gallery-service.example/libraries/captureone/";

		public string UpdateUrl => "https://media.gallery-service.example/libraries/captureone/details.json";

		public string QueueUrl => "https://log.gallery-service.example/statsc1/messages?sv=2018-03-28&sig=YOUR_SAS_SIGNATURE&st=2018-12-04T15%3A53%3A43Z&se=2118-12-04T15%3A53%3A43Z&sp=a";
	}
}
