/*
 * Checks the three results of Helper.IsDirectory, and that ToJson and ToJArray parse a stream from
 * its start.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Aldevex.Sdk.Tests {
	public class HelperTests {
		[Fact]
		public void IsDirectoryTellsFolderFileAndMissingPath() {
			var file = Path.GetTempFileName();
			Assert.True(Helper.IsDirectory(Path.GetDirectoryName(file)));
			Assert.False(Helper.IsDirectory(file));
			File.Delete(file);
			// Once deleted, the same path gives null rather than false.
			Assert.Null(Helper.IsDirectory(file));
		}

		[Fact]
		public void ToJsonAndToJArrayReadAStreamAlreadyReadToItsEnd() {
			var objectStream = new MemoryStream(Encoding.UTF8.GetBytes("{\"a\": 1}"));
			// Copying to Stream.Null leaves the position at the end, so the parse below passes
			// only if it reads from the start.
			objectStream.CopyTo(Stream.Null);
			Assert.Equal(1, objectStream.ToJson().Value<int>("a"));
			var arrayStream = new MemoryStream(Encoding.UTF8.GetBytes("[\"x\", \"y\"]"));
			arrayStream.CopyTo(Stream.Null);
			Assert.Equal("y", arrayStream.ToJArray()[1].ToString());
		}
	}
}
