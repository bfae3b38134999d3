/*
 * Static helpers: IsDirectory returns true for a directory, false for a file and null when neither
 * exists. Two stream extensions rewind to the start and parse the whole stream as JSON.
 */
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aldevex.Sdk {
	public static class Helper {
		public static bool? IsDirectory(string path) {
			if (Directory.Exists(path))
				return true;
			if (File.Exists(path))
				return false;
			return null;
		}

		public static JObject ToJson(this Stream stream) {
			// Rewinding requires a seekable stream.
			stream.Position = 0;
			// Disposing the reader also disposes the stream, so callers can't reuse it.
			using (var sr = new StreamReader(stream)) {
				using (var reader = new JsonTextReader(sr)) {
					// The cast throws if the root token isn't an object.
					return (JObject) JToken.ReadFrom(reader);
				}
			}
		}

		public static JArray ToJArray(this Stream stream) {
			stream.Position = 0;
			using (var sr = new StreamReader(stream)) {
				using (var reader = new JsonTextReader(sr)) {
					return (JArray)JToken.ReadFrom(reader);
				}
			}
		}
	}
}
