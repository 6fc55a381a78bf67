/*
 * Tests the login that runs before the first pick. A complete stored login connects without
 * prompting. An incomplete one asks for server folder, data source, user, password and whether to
 * store the login, and asks again after a failure. A cancelled dialog refuses the operation with
 * UnauthorizedAccessException and leaves the session disconnected.
 */
using System;
using System.Text.RegularExpressions;
using DMSConnector;
using Xunit;

namespace OnBaseConnectorCore.Tests
{
	public class LoginTests
	{
		[Fact]
		public void CompleteStoredLoginConnectsWithoutTheDialog()
		{
			var session = new Session();
			session.Connect();
			Assert.DoesNotContain("Server folder", session.Output.ToString());
		}

		[Fact]
		public void IncompleteLoginAsksUntilItConnectsAndStoresWhenAsked()
		{
			var session = new Session(password: "");
			// The first attempt has a wrong password and declines storing. The second succeeds and
			// agrees to store. The last empty line answers the pick prompt.
			session.Answer(session.Repository, "Demo", "alice", "wrong", "n", session.Repository, "Demo", "alice", "secret", "y", "");
			string[] ids;
			session.Connector.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out ids);

			Assert.True(OnBase.IsConnected);
			var output = session.Output.ToString();
			// Exactly one failure message appears, and it comes after the first server folder
			// prompt.
			Assert.Single(Regex.Matches(output, Regex.Escape(OnBaseAPI.Properties.Resources.ErrLoginFailed)));
			Assert.True(output.IndexOf("Server folder") < output.IndexOf(OnBaseAPI.Properties.Resources.ErrLoginFailed));
			Assert.Equal("secret", session.Connector.registrySettings.Password);
			// The Password property gives the password back, but the raw registry value must
			// differ from it.
			Assert.NotEqual("secret", session.Connector.registrySettings.GetString("Password", ""));
		}

		[Fact]
		public void CancelledLoginRefusesTheOperation()
		{
			var session = new Session(password: "");
			session.Answer("");
			string[] ids;
			Assert.Throws<UnauthorizedAccessException>(() => session.Connector.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out ids));
			Assert.False(OnBase.IsConnected);
		}
	}
}
