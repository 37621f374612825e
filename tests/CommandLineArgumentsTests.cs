/*
 * Checks how the helper's three switches are parsed: switch names match regardless of case, and
 * the id must be a whole number. A switch without a value, or with a malformed id, leaves
 * AreAllParamsProvided false.
 */
using Xunit;

namespace SpExec.SE64Mailer.Tests
{
    public class CommandLineArgumentsTests
    {
        [Fact]
        public void ParsesAllThreeArguments()
        {
            CommandLineArguments arguments = new CommandLineArguments(new string[] { "/SEPID=1234", "/sename=app", "/Channel=ch1" });

            Assert.True(arguments.AreAllParamsProvided);
            Assert.Equal(1234, arguments.SEProcessId);
            Assert.Equal("app", arguments.SEProcessName);
            Assert.Equal("ch1", arguments.ChannelName);
        }

        [Theory]
        [InlineData("/SEPID=1234", "/SEName=app", "/Channel")]
        [InlineData("/SEPID=12x", "/SEName=app", "/Channel=ch1")]
        public void MissingOrMalformedArgumentIsNotProvided(string id, string name, string channel)
        {
            Assert.False(new CommandLineArguments(new string[] { id, name, channel }).AreAllParamsProvided);
        }
    }
}
